using System;
using System.Net;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace ZalteRio {
  public static class Eta {
    public static bool Enabled { get {
      return Store.Settings != null && Store.Settings.GetBool("eta_enabled", false) && License.Allows("eta") && EInvoice.Current is EtaScheme;
    } }
    /* Which submission channel - "pos" (the token request carries the device headers) or
     * "erp" (it does not). Everything downstream of token acquisition is identical. */
    public static bool ErpChannel { get {
      return Store.Settings.Get("eta_channel", "pos") == "erp";
    } }
    public static bool PreProd { get {
      return Store.Settings.Get("eta_env", "prod") == "preprod";
    } }

    /* ===== item codes =====
     * Which products cannot yet be sent: every product on the till - a parent with variants is
     * not a sales line because its variants are - that has no ETA code of its own. */
    public static List<Product> MissingCodes() {
      List<Product> list = new List<Product>();
      VariantIndex vi = new VariantIndex(Store.Products);
      foreach (Product p in Store.Products)
        if (p.Active && (p.IsVariant || !vi.HasVariants(p)) && Fmt.IsBlank(p.EtaCode)) list.Add(p);
      return list;
    }
    /* Use the barcode itself where it is genuinely a GS1 code, so the shopkeeper is not asked
     * to key a code over again. Restricted barcodes and anything else are left untouched. */
    public static int FillFromBarcodes(List<Product> list) {
      int n = 0;
      foreach (Product p in list)
        if (Fmt.IsBlank(p.EtaCode) && CodeType(p.Barcode) == "GS1" && !BarcodeGen.IsRestricted(p.Barcode)) {
          p.EtaCode = p.Barcode.Trim(); n++;
        }
      if (n > 0) Store.SaveProducts();
      return n;
    }
    static string IdUrl { get { string u = Store.Settings.Get("eta_id_url", "").Trim(); return u.Length > 0 ? u : PreProd ? "https://id.preprod.eta.gov.eg/connect/token" : "https://id.eta.gov.eg/connect/token"; } }
    static string ApiUrl { get { string u = Store.Settings.Get("eta_api_url", "").Trim(); return u.Length > 0 ? u : PreProd ? "https://api.preprod.invoicing.eta.gov.eg/api/v1/receiptsubmissions" : "https://api.invoicing.eta.gov.eg/api/v1/receiptsubmissions"; } }
    static string ShareUrl { get { return PreProd ? "https://preprod.invoicing.eta.gov.eg/receipts/search/" : "https://invoicing.eta.gov.eg/receipts/search/"; } }

    static string Dir { get { return Path.Combine(Store.DataDir, "eta"); } }
    static string QueueDir { get { return Path.Combine(Dir, "queue"); } }
    static string SentDir { get { return Path.Combine(Dir, "sent"); } }
    static string RejectedDir { get { return Path.Combine(Dir, "rejected"); } }
    public static string QuarantineDir { get { return Path.Combine(Dir, "quarantine"); } }
    static string LogPath { get { return Path.Combine(Dir, "log.tsv"); } }
    static string UuidsPath { get { return Path.Combine(Dir, "uuids.tsv"); } }

    public static string CodeType(string code) { return EtaReceipt.CodeType(code); }
    public static string ItemCode(Product p) { return EtaReceipt.ItemCode(p, Store.Settings); }
    public static string ReceiptType(bool isReturn) { return EtaReceipt.ReceiptType(Store.Settings, isReturn); }
    public static string ServiceCode() { return EtaReceipt.ServiceCode(Store.Settings); }

    /* ===== building ===== */
    static EtaDocument Build(Sale s) {
      SettingsStore st = Store.Settings;
      bool isCor = s.Kind != "SALE";
      string previous = st.Get("eta_last_uuid", "");
      string parent = "";
      // A void amends the sale under its own receipt number, a return amends the sale named by
      // RefNo; an empty result means no SALE row was found in the registry.
      if (isCor) parent = LookupUuid(s.Kind == "VOID" ? s.ReceiptNo : s.RefNo, "SALE");
      Customer cu = Fmt.IsBlank(s.CustomerId) ? null : Store.FindCustomer(s.CustomerId);
      return EtaReceipt.Build(s, st, Store.Products, cu, previous, parent);
    }
    /* What would be filed, without touching the queue or the chain - for checking the setup. */
    public static string Preview(Sale s) { return Build(s).Json; }

    /* Called once for every saved sale. Never throws: an unreadable ETA record must not be able
     * to block a sale that has already been made and printed. */
    public static void Enqueue(Sale s) {
      if (!Enabled) return;
      try {
        lock (_lock) {
          Directory.CreateDirectory(QueueDir);
          EtaDocument d = Build(s);
          // The timestamp and zero-padded receipt number lead the name so that an ordinal sort of
          // the queue folder gives filing order; six digits keep numbers up to 999999 in order.
          string name = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                      + "-" + s.ReceiptNo.ToString("000000", CultureInfo.InvariantCulture) + "-" + s.Kind + ".json";
          DurableFiles.Write(Path.Combine(QueueDir, name), new UTF8Encoding(false).GetBytes(d.Json));
          /* The registry row goes down together with the queue file, so a later correction can
           * always find the document it amends. */
          DurableFiles.Append(UuidsPath, EtaReceipt.UuidLine(s, d));
          // Each document carries the uuid of the one filed before it, so the chain head moves
          // only after the queue file and registry row are written; a failure earlier leaves the
          // chain pointing at the last document really queued.
          Store.Settings.Set("eta_last_uuid", d.Uuid);
          Store.Settings.Save();
        }
      } catch (Exception ex) { Store.Log(ex); }
    }
    /* An advance and its refund are separate documents under the one series. The refund
     * carries the advance's longId. Never throws - an advance is recorded whether or not
     * this works. */
    public static void EnqueueAdvance(EtaAdvanceDoc d) {
      if (!Enabled || d == null) return;
      try {
        lock (_lock) {
          string parentLong = "";
          if (d.IsReturn) {
            string[] p = LookupKey("X:" + d.RefKey, "ADV");
            parentLong = p != null ? p[2] : "";
            // A refund whose advance was never registered is dropped without a queue file, and the
            // chain head is left unchanged.
            if (parentLong.Length == 0) return;   /* no advance to point back to */
          }
          Directory.CreateDirectory(QueueDir);
          SettingsStore st = Store.Settings;
          Customer cu = Fmt.IsBlank(d.Customer) ? null : Store.FindCustomer(d.Customer);
          EtaDocument doc = EtaAdvance.Build(d, st, cu, st.Get("eta_last_uuid", ""), parentLong);
          /* File order is the submission order, which must be the receipt order, and an
           * advance carries no receipt number - so its place is taken from the last receipt
           * queued, followed by the advances queued since. */
          string label = Regex.Replace(d.Number, "[^A-Za-z0-9-]", "_");
          int lastNo, after; LastQueued(out lastNo, out after);
          // Example: two advances after receipt 42 get "-000042-~001-" and "-000042-~002-"; "~"
          // sorts after "-", so both follow receipt 42's file and precede receipt 43's.
          string name = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                      + "-" + lastNo.ToString("000000", CultureInfo.InvariantCulture)
                      + "-~" + (after + 1).ToString("000", CultureInfo.InvariantCulture)
                      + "-" + label + "-" + (d.IsReturn ? "ADVR" : "ADV") + ".json";
          DurableFiles.Write(Path.Combine(QueueDir, name), new UTF8Encoding(false).GetBytes(doc.Json));
          DurableFiles.Append(UuidsPath, "X:" + d.Key + "\tADV\t" + doc.Uuid + "\t" + doc.Issued + "\t" + EtaReceipt.Num(doc.Total) + "\r\n");
          st.Set("eta_last_uuid", doc.Uuid);
          st.Save();
        }
      } catch (Exception ex) { Store.Log(ex); }
    }
    static void LastQueued(out int lastNo, out int after) {
      lastNo = 0; after = 0;
      try {
        if (!File.Exists(UuidsPath)) return;
        foreach (string line in File.ReadAllLines(UuidsPath, Encoding.UTF8)) {
          string[] f = line.Split('\t');
          if (f.Length < 2) continue;
          int n;
          // A numeric first field is a receipt row and restarts the advance count; an "X:" row is
          // an advance counted after it. An unreadable registry yields 0 and 0.
          if (int.TryParse(f[0], NumberStyles.None, CultureInfo.InvariantCulture, out n)) { lastNo = n; after = 0; }
          else if (f[0].StartsWith("X:", StringComparison.Ordinal)) after++;
        }
      } catch {}
    }
    /* ===== uuid registry (uuids.tsv) =====
     * One row per document in the order they were filed: receipt number or its X key, kind,
     * longId, dateTimeIssued, total. Kept so a cancellation or return can point back at the
     * document it amends, and so the receipt's public page can be linked. */
    public static string[] LookupKey(string first, string kind) {
      try {
        if (!File.Exists(UuidsPath)) return null;
        string[] hit = null;
        foreach (string line in File.ReadAllLines(UuidsPath, Encoding.UTF8)) {
          string[] f = line.Split('\t');
          // A receipt number can be registered more than once; the later row is taken, as it is
          // the one filed last.
          if (f.Length >= 4 && f[0] == first && f[1] == kind) hit = f;   /* last one wins */
        }
        return hit;
      } catch { return null; }
    }
    public static string[] Lookup(int receiptNo, string kind) {
      try {
        if (!File.Exists(UuidsPath)) return null;
        string[] hit = null;
        foreach (string line in File.ReadAllLines(UuidsPath, Encoding.UTF8)) {
          string[] f = line.Split('\t');
          // The registry holds receipt numbers in invariant form, so the number is formatted the
          // same way before comparing.
          if (f.Length >= 4 && f[0] == receiptNo.ToString(CultureInfo.InvariantCulture) && f[1] == kind) hit = f;
        }
        return hit;
      } catch { return null; }
    }
    public static string LookupUuid(int receiptNo, string kind) {
      string[] f = Lookup(receiptNo, kind);
      return f == null ? "" : f[2];
    }
    /* The address of the document's own public page, which is what fills the QR code.
     * Null until the document is in the registry. */
    public static string ShareLink(Sale s) {
      string[] f = Lookup(s.ReceiptNo, s.Kind);
      if (f == null) return null;
      /* Five fields if the registry knew the total; an older row holds four, and then the
       * sale's own total is used. */
      string total = f.Length > 4 ? f[4] : EtaReceipt.Num(Math.Abs(s.Total));
      string rin = Store.Settings.Get("eta_rin", Store.Settings.Get("vat_number", "")).Trim();
      return EtaReceipt.ShareLink(ShareUrl, f[2], f[3], total, rin);
    }

    /* ===== status ===== */
    public static int Pending() { try { return Directory.Exists(QueueDir) ? Directory.GetFiles(QueueDir, "*.json").Length : 0; } catch { return 0; } }
    public static int Sent() { try { return Directory.Exists(SentDir) ? Directory.GetFiles(SentDir, "*.json").Length : 0; } catch { return 0; } }
    public static int Rejected() { try { return Directory.Exists(RejectedDir) ? Directory.GetFiles(RejectedDir, "*.json").Length : 0; } catch { return 0; } }
    public static int Quarantined() { try { return Directory.Exists(QuarantineDir) ? Directory.GetFiles(QuarantineDir, "*.json").Length : 0; } catch { return 0; } }

    /* ===== checked entry =====
     * Every queue file is checked before it is filed, whichever route it came in by. */
    static string ReadQueued(string file, out string json) {
      try { json = File.ReadAllText(file, Encoding.UTF8); }
      catch (Exception ex) { Store.Log("ETA: cannot read " + Path.GetFileName(file) + ": " + ex.Message); json = null; }
      return json;
    }
    /* Set one file aside into the quarantine folder, beside the rest of this feature. */
    static void Quarantine(string file, string why) {
      try {
        Directory.CreateDirectory(QuarantineDir);
        string name = Path.GetFileName(file);
        string target = Path.Combine(QuarantineDir, name);
        int n = 2;
        // Example: if "a.json" is already set aside, the next goes in as "a-2.json", then
        // "a-3.json", so nothing quarantined is overwritten.
        while (File.Exists(target)) {
          target = Path.Combine(QuarantineDir, Path.GetFileNameWithoutExtension(name) + "-" + n.ToString(CultureInfo.InvariantCulture) + ".json");
          n++;
        }
        File.Move(file, target);
        Interlocked.Increment(ref _newQuarantined);   /* for the screen to warn about */
        Log(file, "", "QUARANTINED", why);
        Store.Log("ETA: " + name + " is not a whole receipt (" + why + ") - set aside in eta\\quarantine, the rest of the queue goes on");
      } catch (Exception ex) { Store.Log("ETA: cannot set aside " + Path.GetFileName(file) + ": " + ex.Message); }
    }
    /* How many files were set aside since the last call; the count is reset. */
    public static int TakeNewQuarantined() { return Interlocked.Exchange(ref _newQuarantined, 0); }

    /* ===== posting =====
     * Run in the background, never blocking the shop. */
    static readonly object _lock = new object();
    static readonly object _tokenLock = new object();
    static string _token = ""; static DateTime _tokenUntil = DateTime.MinValue;
    static bool _sending;
    public static string LastError = "";
    static DateTime _lastSend = DateTime.MinValue;
    static int _newQuarantined;

    public static void Tick() {
      if (!Enabled || _sending) return;
      // Together with the 120-second gap, the _sending flag keeps at most one background send
      // running; Tick itself never waits on the network.
      if ((DateTime.Now - _lastSend).TotalSeconds < 120) return;   /* do not hammer the endpoint */
      if (Pending() == 0) return;
      // Exceptions are caught here because an unhandled exception on a pool thread would end the
      // whole process.
      ThreadPool.QueueUserWorkItem(delegate { try { SendPending(); } catch (Exception ex) { Store.Log(ex); } });
    }

    static string Post(string url, string body, string contentType, Dictionary<string, string> headers) {
      WebDiag.EnableTls12();
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
      req.Method = "POST"; req.ContentType = contentType; req.Timeout = 30000; req.ReadWriteTimeout = 30000; req.Accept = "application/json";
      if (headers != null) foreach (KeyValuePair<string, string> h in headers) req.Headers[h.Key] = h.Value;
      byte[] data = Encoding.UTF8.GetBytes(body);
      req.ContentLength = data.Length;
      using (Stream reqStream = req.GetRequestStream()) reqStream.Write(data, 0, data.Length);
      try {
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (StreamReader r = new StreamReader(resp.GetResponseStream())) return r.ReadToEnd();
      } catch (WebException wex) {
        string detail = "";
        try { if (wex.Response != null) using (StreamReader r = new StreamReader(wex.Response.GetResponseStream())) detail = r.ReadToEnd(); } catch {}
        // The server's error body is added to the message, cut to 600 characters, so the caller
        // can spot a 401 in it and the log keeps the reason.
        throw new Exception(wex.Message + (detail.Length > 0 ? " — " + (detail.Length > 600 ? detail.Substring(0, 600) : detail) : ""));
      }
    }

    public static string Token(bool force) {
      lock (_tokenLock) {
        // force skips the cached token; it is used after the server answers 401.
        if (!force && _token.Length > 0 && DateTime.Now < _tokenUntil) return _token;

        /* Never log the secret, nor the bearer token the reply carries. */
        SettingsStore st = Store.Settings;
        string id = st.Get("eta_client_id", "").Trim();
        string secret = Certs.Unprotect(st.Get("eta_client_secret", ""));
        string serial = st.Get("eta_pos_serial", "").Trim();
        // The POS serial is needed only on the "pos" channel, since only that channel sends device
        // headers.
        if (id.Length == 0 || secret.Length == 0 || (serial.Length == 0 && !ErpChannel)) throw new Exception(L.T("eta_missing_creds"));

        Dictionary<string, string> headers = new Dictionary<string, string>();
        if (!ErpChannel) {
          headers["posserial"] = serial;
          headers["pososversion"] = "Windows " + Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor;
          /* At most ten characters; "1" where nothing is set. */
          string fw = st.Get("eta_pos_framework", "").Trim();
          headers["posmodelframework"] = fw.Length > 0 ? (fw.Length > 10 ? fw.Substring(0, 10) : fw) : "1";
          string psk = Certs.Unprotect(st.Get("eta_preshared_key", ""));
          if (psk.Length > 0) headers["presharedkey"] = psk;
        }
        string form = "grant_type=client_credentials&client_id=" + Uri.EscapeDataString(id)
                    + "&client_secret=" + Uri.EscapeDataString(secret) + "&scope=InvoicingAPI";
        string resp = Post(IdUrl, form, "application/x-www-form-urlencoded", headers);
        Match m = Regex.Match(resp, "\"access_token\"\\s*:\\s*\"([^\"]+)\"");
        if (!m.Success) throw new Exception("token: " + (resp.Length > 300 ? resp.Substring(0, 300) : resp));
        _token = m.Groups[1].Value;
        Match e = Regex.Match(resp, "\"expires_in\"\\s*:\\s*(\\d+)");
        int secs = e.Success ? int.Parse(e.Groups[1].Value, CultureInfo.InvariantCulture) : 3600;
        // The token is treated as expiring two minutes early, but kept for at least a minute.
        // Example: expires_in 3600 gives 3480 seconds; 100 gives 60. With no expires_in, 3600 is
        // assumed.
        _tokenUntil = DateTime.Now.AddSeconds(Math.Max(60, secs - 120));
        return _token;
      }
    }

    public static string SendPending() {
      if (_sending) return L.T("eta_busy");
      _sending = true;
      try {
        _lastSend = DateTime.Now;
        Directory.CreateDirectory(QueueDir); Directory.CreateDirectory(SentDir); Directory.CreateDirectory(RejectedDir);
        string[] files = Directory.GetFiles(QueueDir, "*.json");
        // Ordinal sort gives the receipt order the file names were built for; culture sorting
        // could place "~" or "-" differently.
        Array.Sort(files, StringComparer.Ordinal);
        if (files.Length == 0) return L.T("eta_nothing");

        /* ===== the files are checked before any of them is sent =====
         * A queue file is not assumed to be a whole, valid receipt. Every file is either a
         * complete receipt or it is set aside, so one bad file cannot sink the batch or hold
         * up the documents behind it. */
        List<string> keep = new List<string>();
        Dictionary<string, string> docs = new Dictionary<string, string>();   /* file -> one 'receipts' element, as filed */
        int qn = 0;
        foreach (string f in files) {
          // A file that cannot be read passes null to the check, so it is set aside like any other
          // broken file.
          string text, why = EtaQueueCheck.Problem(ReadQueued(f, out text));
          if (why == null) { keep.Add(f); docs[f] = text; }
          else { Quarantine(f, why); qn++; }
        }

        int done = 0, rejected = 0;
        /* At most 50 documents go in one submission. */
        for (int off = 0; off < keep.Count; off += 50) {
          // Example: 120 kept files go as 50, 50 and 20.
          int chunk = Math.Min(50, keep.Count - off);
          StringBuilder body = new StringBuilder("{\"receipts\":[");
          Dictionary<string, string> uuidToFile = new Dictionary<string, string>();
          for (int i = 0; i < chunk; i++) {
            string f = keep[off + i], json = docs[f];
            if (i > 0) body.Append(',');
            body.Append(json);
            Match m = Regex.Match(json, "\"uuid\"\\s*:\\s*\"([0-9a-f]{64})\"");
            // Only files whose uuid is found can be matched to the reply; a file without one stays
            // in uuidToFile's absence, so it is never moved and is sent again next round.
            if (m.Success) uuidToFile[m.Groups[1].Value] = keep[off + i];
          }
          body.Append("]}");

          Dictionary<string, string> auth = new Dictionary<string, string>();
          auth["Authorization"] = "Bearer " + Token(false);
          string resp;
          try { resp = Post(ApiUrl, body.ToString(), "application/json", auth); }
          catch (Exception ex) {
            // The retry happens once with a fresh token; a second failure, or any other error,
            // ends the whole round and leaves the remaining files queued.
            if (ex.Message.IndexOf("401") >= 0) { auth["Authorization"] = "Bearer " + Token(true); resp = Post(ApiUrl, body.ToString(), "application/json", auth); }
            else throw;
          }

          string acc = Section(resp, "acceptedDocuments"), rej = Section(resp, "rejectedDocuments");
          // Each accepted entry is taken as one flat object holding its uuid; its longId is logged
          // with it.
          foreach (Match m in Regex.Matches(acc, "\\{[^{}]*\"uuid\"\\s*:\\s*\"([0-9a-f]{64})\"[^{}]*\\}")) {
            string uuid = m.Groups[1].Value, file;
            if (!uuidToFile.TryGetValue(uuid, out file)) continue;
            Match ln = Regex.Match(m.Value, "\"longId\"\\s*:\\s*\"([^\"]*)\"");
            Move(file, SentDir);
            Log(file, uuid, "ACCEPTED", ln.Success ? ln.Groups[1].Value : "");
            uuidToFile.Remove(uuid);
            done++;
          }
          /* A rejection is matched to its file by the uuid it names, and the text that
           * follows it is kept as the reason. */
          foreach (Match m in Regex.Matches(rej, "\"uuid\"\\s*:\\s*\"([0-9a-f]{64})\"")) {
            string uuid = m.Groups[1].Value, file;
            if (!uuidToFile.TryGetValue(uuid, out file)) continue;
            // The reason is read from at most 1200 characters after the uuid, which is also saved
            // beside the rejected file.
            int at = rej.IndexOf(m.Value);
            string slice = rej.Substring(at, Math.Min(1200, rej.Length - at));
            Match why = Regex.Match(slice, "\"message\"\\s*:\\s*\"([^\"]*)\"");
            string reason = why.Success ? why.Groups[1].Value : "rejected";
            Move(file, RejectedDir);
            File.WriteAllText(Path.Combine(RejectedDir, Path.GetFileNameWithoutExtension(file) + ".error.txt"), slice, new UTF8Encoding(false));
            Log(file, uuid, "REJECTED", reason);
            uuidToFile.Remove(uuid);
            rejected++;
          }
          /* What was named neither accepted nor rejected stays in the queue; the reply is
           * logged and no further batch is sent this round. */
          if (uuidToFile.Count > 0) {
            LastError = resp.Length > 400 ? resp.Substring(0, 400) : resp;
            Store.Log("ETA: unrecognised reply: " + LastError);
            break;
          }
        }
        int quarantined = Quarantined();
        LastError = quarantined > 0 ? L.T("eta_quarantined", quarantined, QuarantineDir) : "";
        string result = L.T("eta_sent_result", done, rejected, Pending());
        // qn counts this round only, while the message shows the folder's whole count, including
        // files set aside earlier.
        return qn > 0 ? result + "\r\n" + L.T("eta_quarantined", quarantined, QuarantineDir) : result;
      } catch (Exception ex) {
        LastError = ex.Message; Store.Log("ETA: " + ex.Message);
        return L.T("eta_send_failed", ex.Message);
      } finally { _sending = false; }
    }

    static string Section(string json, string key) {
      // Only the first occurrence of the key is used; the matching ']' is found by counting
      // brackets, and an unclosed array returns the rest of the text.
      int k = json.IndexOf("\"" + key + "\"");
      if (k < 0) return "";
      int open = json.IndexOf('[', k);
      if (open < 0) return "";
      int depth = 0;
      for (int i = open; i < json.Length; i++) {
        if (json[i] == '[') depth++;
        else if (json[i] == ']') { depth--; if (depth == 0) return json.Substring(open, i - open + 1); }
      }
      return json.Substring(open);
    }
    static void Move(string file, string dir) {
      string target = Path.Combine(dir, Path.GetFileName(file));
      // A file of the same name already in the target folder is replaced.
      if (File.Exists(target)) File.Delete(target);
      File.Move(file, target);
    }
    static void Log(string file, string uuid, string status, string extra) {
      try {
        File.AppendAllText(LogPath,
          Fmt.DateTime(DateTime.Now) + "\t" + Path.GetFileNameWithoutExtension(file) + "\t" + uuid + "\t" + status + "\t" + Store.Clean(extra) + "\r\n", new UTF8Encoding(false));
      } catch {}
    }
    /* The last few log lines, newest first. */
    public static string RecentLog(int lines) {
      try {
        if (!File.Exists(LogPath)) return "";
        string[] all = File.ReadAllLines(LogPath, Encoding.UTF8);
        // Example: 10 lines asked of a 4-line log returns all 4, newest first.
        int from = Math.Max(0, all.Length - lines);
        StringBuilder sb = new StringBuilder();
        for (int i = all.Length - 1; i >= from; i--) sb.AppendLine(all[i].Replace('\t', ' '));
        return sb.ToString();
      } catch { return ""; }
    }
    public static string Status() {
      int q = Quarantined();
      string qn = q > 0 ? L.T("eta_quarantined", q, QuarantineDir) : "";
      // The last error is shown only if it differs from the quarantine line, which SendPending may
      // have stored as LastError.
      string tail = LastError.Length > 0 && LastError != qn ? LastError : "";
      return L.T("eta_status", Pending(), Sent(), Rejected()) + (qn.Length > 0 ? "\n" + qn : "") + (tail.Length > 0 ? "\n" + tail : "");
    }
  }
}
