/*
 * Keeps a local history of settings copied to this machine through the portal. It also sends this
 * machine's own settings up and applies a verified incoming package. Apply downloads the package
 * named by a signed command and checks it against the signature and this machine's request code.
 * ApplyPackage then takes a backup folder, writes the planned keys while remembering their earlier
 * values, and merges the logo, products and users. It appends a Record holding everything Undo
 * needs to walk the change back within seven days. Records, Save and Update share one JSON file
 * under the Gate lock. SettingsMovedForm shows the after-the-fact notice with keep and undo
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using SolsaTec.Devices;

namespace ZalteRio
{
    /// <summary>
    /// Settings copied from another machine. Travels through the portal, but one
    /// machine applies it and the other never talks to it again. The operator is
    /// told the same minute and has seven days to put it back, so a mistake made
    /// under the other masters account is never permanent.
    /// </summary>
    public static class SettingsMoveLocal
    {
        /// <summary>
        /// Save trims the history to this many entries, dropping from the front, which holds the
        /// oldest because new records are appended.
        /// </summary>
        const int Keep = 10;
        /// <summary>
        /// Serialises every read-modify-write of the history file and every apply or undo. C# locks
        /// are reentrant, so Update can call Records and Save while already holding it.
        /// </summary>
        static readonly object Gate = new object();

        /// <summary>
        /// The first non-null of the local override, PhoneHome's override and PhoneHome's URL wins.
        /// Callers append the operation as "&amp;op=...".
        /// </summary>
        static string Api { get { return ApiOverride ?? PhoneHome.ApiOverride ?? PhoneHome.ApiUrl; } }
        static string RecordsPath { get { return Path.Combine(Store.DataDir, "settings-moves.json"); } }
        static string BackupRoot { get { return Path.Combine(Store.DataDir, "settings-moves"); } }
        /// <summary>
        /// Set from inside the assembly to point only this class at another endpoint; it takes
        /// precedence over both PhoneHome values.
        /// </summary>
        internal static string ApiOverride;

        // ------------------------------------------------------------ history

        public sealed class Record
        {
            /// <summary>
            /// String fields start as "" so checks such as UndoneAt.Length never meet null. Backup
            /// is the folder Undo reads saved files from, and an empty UndoneAt means not undone.
            /// </summary>
            public string Nonce = "", Cmd = "", Source = "", SourceShop = "", AppliedAt = "", Backup = "", UndoneAt = "";
            public List<string> Groups = new List<string>();
            /// <summary>
            /// Maps each setting key to its value before the apply. A null value means the key did
            /// not exist, and Undo then removes it instead of setting it.
            /// </summary>
            public Dictionary<string, string> Before = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// AddedProducts and AddedUsers are the ids the merge created and are handed back to
            /// the undo merges. NewUserNames and TierSkipped only feed the notice text.
            /// </summary>
            public List<string> AddedProducts = new List<string>(), AddedUsers = new List<string>(), NewUserNames = new List<string>(), TierSkipped = new List<string>();
            /// <summary>
            /// LogoBefore records whether logo.png existed before it was overwritten, which decides
            /// whether Undo restores it or moves the copied one aside.
            /// </summary>
            public bool Products, Users, Logo, LogoBefore;
            /// <summary>
            /// Set by MarkSeen or Undo; NoticeDue stops returning a record once this is true.
            /// </summary>
            public bool Seen;

            public DateTime Applied
            {
                get
                {
                    DateTime t;
                    // Only the exact invariant "yyyy-MM-dd HH:mm:ss" form parses. Anything else
                    // gives DateTime.MinValue, which makes CanUndo false.
                    return DateTime.TryParseExact(AppliedAt, "yyyy-MM-dd HH:mm:ss", Fmt.Inv, System.Globalization.DateTimeStyles.None, out t) ? t : DateTime.MinValue;
                }
            }
            /// <summary>
            /// For example, a move applied at 10:00 stays undoable until 10:00 seven days later,
            /// compared against local time.
            /// </summary>
            public DateTime UndoUntil { get { return Applied.AddDays(7); } }
            public bool Undone { get { return UndoneAt.Length > 0; } }
            /// <summary>
            /// All four conditions must hold. A backup folder deleted by hand ends undo even inside
            /// the seven days.
            /// </summary>
            public bool CanUndo { get { return !Undone && Applied != DateTime.MinValue && DateTime.Now <= UndoUntil && Directory.Exists(Backup); } }
            /// <summary>
            /// Without a shop name, the request code is wrapped in U+200E left-to-right marks so it
            /// keeps its character order inside right-to-left text.
            /// </summary>
            public string SourceName { get { return SourceShop.Length > 0 ? SourceShop : L.T("sm_from_code", "\u200E" + Source + "\u200E"); } }
        }

        /// <summary>
        /// Rebuilds records from the JSON array, skipping elements that are not objects. Any read
        /// or parse error is logged, and the records gathered before the error are returned.
        /// </summary>
        public static List<Record> Records()
        {
            lock (Gate)
            {
                List<Record> list = new List<Record>();
                try
                {
                    // No file yet means an empty history rather than an error.
                    if (!File.Exists(RecordsPath)) return list;
                    // A top level that is not a JSON array is treated as an empty history.
                    List<object> arr = JsonText.Parse(File.ReadAllText(RecordsPath, Encoding.UTF8)) as List<object> ?? new List<object>();
                    foreach (object o in arr)
                    {
                        if (!(o is Dictionary<string, object>)) continue;
                        Record r = new Record
                        {
                            Nonce = JsonText.Str(o, "nonce"), Cmd = JsonText.Str(o, "cmd"), Source = JsonText.Str(o, "source"), SourceShop = JsonText.Str(o, "source_shop"),
                            AppliedAt = JsonText.Str(o, "applied_at"), Backup = JsonText.Str(o, "backup"), UndoneAt = JsonText.Str(o, "undone_at"),
                            Products = JsonText.Bool(o, "products"), Users = JsonText.Bool(o, "users"), Logo = JsonText.Bool(o, "logo"), LogoBefore = JsonText.Bool(o, "logo_before"),
                            Seen = JsonText.Bool(o, "seen")
                        };
                        // Missing lists stay empty, because Strs only appends.
                        Strs(o, "groups", r.Groups); Strs(o, "added_products", r.AddedProducts); Strs(o, "added_users", r.AddedUsers);
                        Strs(o, "new_users", r.NewUserNames); Strs(o, "tier_skipped", r.TierSkipped);
                        Dictionary<string, object> b = JsonText.Obj(o, "before");
                        // Any value that is not a string is stored as null, which Undo reads as
                        // "remove this key".
                        if (b != null) foreach (KeyValuePair<string, object> kv in b) r.Before[kv.Key] = kv.Value as string;
                        // Entries whose nonce fails SettingsCommand.IsHex(…, 16, 64) are dropped.
                        // This keeps the duplicate check in Apply and Update's matching on
                        // well-formed nonces.
                        if (SettingsCommand.IsHex(r.Nonce, 16, 64)) list.Add(r);
                    }
                }
                catch (Exception ex) { Store.Log("settings moves: " + ex.Message); }
                return list;
            }
        }

        /// <summary>
        /// Appends only the string elements of the array under key and silently skips any other
        /// element type.
        /// </summary>
        static void Strs(object o, string key, List<string> into)
        {
            foreach (object s in JsonText.Arr(o, key))
            {
                string v = s as string;
                if (v != null) into.Add(v);
            }
        }

        /// <summary>
        /// Trims the caller's list in place, oldest first. It writes with the same keys Records
        /// reads, and the write goes through Store.WriteAtomic.
        /// </summary>
        static void Save(List<Record> list)
        {
            lock (Gate)
            {
                while (list.Count > Keep) list.RemoveAt(0);
                List<object> arr = new List<object>();
                foreach (Record r in list)
                {
                    // Copied into an object-valued dictionary for the JSON writer; null values are
                    // carried over as null.
                    Dictionary<string, object> before = new Dictionary<string, object>();
                    foreach (KeyValuePair<string, string> kv in r.Before) before[kv.Key] = kv.Value;
                    arr.Add(new Dictionary<string, object>
                    {
                        { "nonce", r.Nonce }, { "cmd", r.Cmd }, { "source", r.Source }, { "source_shop", r.SourceShop },
                        { "applied_at", r.AppliedAt }, { "backup", r.Backup }, { "undone_at", r.UndoneAt },
                        { "groups", r.Groups }, { "before", before },
                        { "added_products", r.AddedProducts }, { "added_users", r.AddedUsers }, { "new_users", r.NewUserNames }, { "tier_skipped", r.TierSkipped },
                        { "products", r.Products }, { "users", r.Users }, { "logo", r.Logo }, { "logo_before", r.LogoBefore }, { "seen", r.Seen }
                    });
                }
                Store.WriteAtomic(RecordsPath, JsonText.Write(arr));
            }
        }

        /// <summary>
        /// Re-reads the file and replaces the entry with the same nonce. If none matches, the
        /// history is still rewritten unchanged apart from trimming.
        /// </summary>
        static void Update(Record r)
        {
            lock (Gate)
            {
                // The nested locks inside Records and Save re-enter Gate, so the read and write
                // form one step.
                List<Record> all = Records();
                for (int i = 0; i < all.Count; i++) if (all[i].Nonce == r.Nonce) all[i] = r;
                Save(all);
            }
        }

        /// <summary>
        /// What ping asks the portal, so the portal learns the outcome. Nothing
        /// here is secret and it is only ever the last applied one that matters.
        /// "undone" tells the portal the operator walked it back.
        /// </summary>
        public static string PingNonce(out bool undone)
        {
            // An empty history reports "" with undone false.
            undone = false;
            List<Record> all = Records();
            if (all.Count == 0) return "";
            // The newest entry is last, because ApplyPackage appends.
            Record r = all[all.Count - 1];
            undone = r.Undone;
            return r.Nonce;
        }

        /// <summary>
        /// The move that still has time on it. Normally this machines own last
        /// move. If it was applied again since then, the one being undone is
        /// not restored, because it was overwritten on purpose.
        /// </summary>
        public static Record Undoable()
        {
            // Scans newest to oldest. If the newest was undone or its backup is gone, an older
            // move still inside its window is returned.
            List<Record> all = Records();
            for (int i = all.Count - 1; i >= 0; i--)
                if (all[i].CanUndo) return all[i];
            return null;
        }

        /// <summary>The move still owed a "keep it or undo it" notice, if any.</summary>
        public static Record NoticeDue()
        {
            // Only the move Undoable picks is considered, so an older unseen move is never shown
            // while a newer one qualifies.
            Record r = Undoable();
            return r != null && !r.Seen ? r : null;
        }

        /// <summary>
        /// A null record is ignored; otherwise the flag is persisted through Update.
        /// </summary>
        public static void MarkSeen(Record r) { if (r != null) { r.Seen = true; Update(r); } }

        // ------------------------------------------------------------ portal

        /// <summary>Send this machines settings and users up, so another machine can take them.</summary>
        internal static PortalResult Upload(PortalCommand c)
        {
            // The result echoes the command id and type so the portal can pair it with the
            // command.
            PortalResult r = new PortalResult { Id = c.Id, Type = c.Type };
            string code = License.RequestCode();
            List<KeyValuePair<string, byte[]>> attach = new List<KeyValuePair<string, byte[]>>();
            // The settings go up as CloudBackup.MaskedSettings and the users as
            // SettingsMove.SafeUsersText, not as the raw files.
            attach.Add(new KeyValuePair<string, byte[]>("settings.txt", Encoding.UTF8.GetBytes(CloudBackup.MaskedSettings())));
            attach.Add(new KeyValuePair<string, byte[]>("users.txt", Encoding.UTF8.GetBytes(SettingsMove.SafeUsersText(Store.Users))));
            string logo = Path.Combine(Store.DataDir, "logo.png");
            if (File.Exists(logo)) attach.Add(new KeyValuePair<string, byte[]>("logo.png", File.ReadAllBytes(logo)));
            string products = Path.Combine(Store.DataDir, "products.txt");
            // Products are included only when the command asks for them and the file exists.
            if (c.Products && File.Exists(products)) attach.Add(new KeyValuePair<string, byte[]>("products.txt", File.ReadAllBytes(products)));

            byte[] pkg = SettingsMove.Container(code, Store.Settings.Get("shop_name", ""), WebServer.Version, DateTime.Now, attach);
            // 40 << 20 is 41,943,040 bytes (40 MiB). A larger package fails here before anything
            // is sent.
            if (pkg.Length > 40 << 20) { r.State = "failed"; r.Detail = "too large"; return r; }

            // Built from the current ticks in hex, so the boundary changes on each call.
            string boundary = "----SolsaTec" + DateTime.Now.Ticks.ToString("x", Fmt.Inv);
            MemoryStream ms = new MemoryStream();
            Field(ms, boundary, "code", code);
            Field(ms, boundary, "id", c.Id);
            // The proof binds the "settings-up" action to this request code and command id.
            Field(ms, boundary, "proof", LicenseKeys.PortalProof("settings-up", code, c.Id));
            Field(ms, boundary, "version", WebServer.Version);
            // The container goes up as the single file part named "file", after the plain form
            // fields.
            byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"settings.txt\"\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n");
            ms.Write(head, 0, head.Length);
            ms.Write(pkg, 0, pkg.Length);
            byte[] foot = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            ms.Write(foot, 0, foot.Length);

            int status;
            string body;
            // The answer is capped at 1 << 20 bytes. A connection failure or an oversized answer
            // returns null with no result, while an HTTP error status still gives a "failed"
            // result below.
            try { body = Send(Api + "&op=settings_upload", "multipart/form-data; boundary=" + boundary, ms.ToArray(), 1 << 20, out status); }
            catch (WebException ex) { Store.Log("settings upload: " + ex.Status + " " + ex.Message); return null; }

            // Success needs status 200 and the exact substring "ok":true with no space before the
            // value.
            if (status == 200 && body.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
            {
                r.State = "applied";
                r.Detail = pkg.Length.ToString(Fmt.Inv) + " bytes";
                Store.Log("settings sent to the portal (" + r.Detail + (c.Products ? ", with the products" : "") + ")");
            }
            else
            {
                r.State = "failed";
                r.Detail = "http " + status + " " + Err(body);
            }
            return r;
        }

        /// <summary>
        /// Prefers the "error" string from a JSON answer; any parse failure is swallowed. Otherwise
        /// it returns at most the first 80 characters of the raw answer, with null becoming "".
        /// </summary>
        static string Err(string answer)
        {
            try { string e = JsonText.Str(JsonText.Parse(answer), "error"); if (e.Length > 0) return e; }
            catch (Exception) { }
            return (answer ?? "").Length > 80 ? answer.Substring(0, 80) : answer ?? "";
        }

        /// <summary>
        /// Writes one multipart text part; the value is inserted as-is between the part headers and
        /// CRLF.
        /// </summary>
        internal static void Field(MemoryStream ms, string boundary, string name, string value)
        {
            byte[] b = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"\r\n\r\n" + value + "\r\n");
            ms.Write(b, 0, b.Length);
        }

        static string Send(string url, string contentType, byte[] body, int max, out int status)
        {
            return Encoding.UTF8.GetString(SendBytes(url, contentType, body, max, out status));
        }

        /// <summary>
        /// Posts body and returns the raw answer bytes together with the HTTP status, including for
        /// error statuses.
        /// </summary>
        internal static byte[] SendBytes(string url, string contentType, byte[] body, int max, out int status)
        {
            WebDiag.EnableTls12();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = contentType;
            // Both the overall and the per-read timeouts are 120 seconds.
            req.Timeout = 120000;
            req.ReadWriteTimeout = 120000;
            req.UserAgent = BrandPack.UserAgent(WebServer.Version);
            req.ContentLength = body.Length;
            HttpWebResponse resp;
            try
            {
                using (Stream rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex) { if (ex.Response == null) throw; resp = (HttpWebResponse)ex.Response; }
            using (resp)
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                status = (int)resp.StatusCode;
                byte[] buf = new byte[64 * 1024];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    // With max 1 MiB (1,048,576) and 1,000,000 bytes already read, the next full
                    // 64 KiB chunk makes 1,065,536 and throws before writing it.
                    if (ms.Length + n > max) throw new WebException("answer too large", WebExceptionStatus.MessageLengthLimitExceeded);
                    ms.Write(buf, 0, n);
                }
                return ms.ToArray();
            }
        }

        // ------------------------------------------------------------ apply

        /// <summary>Apply a signed settings_get command.</summary>
        internal static PortalResult Apply(PortalCommand c)
        {
            // Each return below except the two null returns reports a state: refused, already,
            // failed or applied.
            PortalResult r = new PortalResult { Id = c.Id, Type = c.Type };
            string code = License.RequestCode();
            // A null payload means the token does not verify for this request code, so nothing is
            // downloaded.
            SettingsCommand.Payload p = SettingsCommand.VerifyFor(c.Token, code);
            if (p == null) { r.State = "refused"; r.Detail = "not signed for this machine"; return r; }
            // Held from the duplicate check through the download and the apply, so two commands
            // cannot apply at once or both pass the nonce check.
            lock (Gate)
            {
                // A nonce already in the history is answered "already" without applying again.
                foreach (Record seen in Records()) if (seen.Nonce == p.Nonce) { r.State = "already"; r.Detail = p.Nonce; return r; }
                // The JSON is assembled by hand; PhoneHome.Q quotes each value, and the proof is
                // for "settings-get".
                string req = "{\"code\":" + PhoneHome.Q(code) + ",\"id\":" + PhoneHome.Q(c.Id) + ",\"proof\":" + PhoneHome.Q(LicenseKeys.PortalProof("settings-get", code, c.Id)) + "}";
                int st;
                byte[] body;
                // The package answer may be up to 16 << 20 bytes (16 MiB). A network failure
                // returns null, as in Upload.
                try { body = SendBytes(Api + "&op=settings_pkg", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(req), 16 << 20, out st); }
                catch (WebException ex) { Store.Log("settings package: " + ex.Status + " " + ex.Message); return null; }
                if (st != 200) { r.State = "failed"; r.Detail = "package: http " + st + " " + Err(Encoding.UTF8.GetString(body)); return r; }
                // The downloaded bytes must match the signed payload before they are parsed at
                // all.
                if (!SettingsCommand.Matches(p, body)) { r.State = "refused"; r.Detail = "the package is not the signed one"; return r; }
                SettingsMove.Package pk;
                // A malformed package is refused with the parser's message as detail.
                try { pk = SettingsMove.Parse(body); }
                catch (FormatException fx) { r.State = "refused"; r.Detail = fx.Message; return r; }

                // One more check on this machine, independent of the portal: the
                // package must be the portal's calculation for THIS key.
                if (TrialExtension.ParseRequestCode(pk.Target) != TrialExtension.ParseRequestCode(code)) { r.State = "refused"; r.Detail = "a package for another machine"; return r; }

                // Every verification above has passed by this point, so ApplyPackage performs no
                // further checks.
                Record rec = ApplyPackage(pk, p.Nonce, c.Id);
                r.State = "applied";
                // Detail is the nonce, the comma-joined groups and, when any were skipped for the
                // tier, those keys in brackets.
                r.Detail = p.Nonce + " " + string.Join(",", rec.Groups.ToArray()) + (rec.TierSkipped.Count > 0 ? " (tier: " + string.Join(",", rec.TierSkipped.ToArray()) + ")" : "");
                PortalLink.LastMessage = L.T("sm_applied_status", rec.SourceName);
                return r;
            }
        }

        /// <summary>Apply an already-verified package.</summary>
        internal static Record ApplyPackage(SettingsMove.Package pk, string nonce, string cmdId)
        {
            // The plan is cut down to what the current license tier allows; its Skipped pairs say
            // why each item was left out.
            SettingsMove.Plan plan = SettingsMove.MakePlan(pk, License.CurrentTier());
            Directory.CreateDirectory(BackupRoot);
            // The backup is taken before any change, and its folder path goes into the record;
            // Undo and CanUndo both require it to still exist.
            string backup = Backup.Create(BackupRoot);
            // Source is the reformatted request code, or "" when the package's source code does
            // not parse.
            Record rec = new Record
            {
                Nonce = nonce, Cmd = cmdId,
                Source = TrialExtension.ParseRequestCode(pk.SourceCode) != null ? TrialExtension.FormatRequestCode(TrialExtension.ParseRequestCode(pk.SourceCode)) : "",
                SourceShop = pk.SourceShop, AppliedAt = Fmt.DateTime(DateTime.Now), Backup = backup, Groups = plan.Groups
            };
            // Only items skipped for the reason "tier" are kept for the notice; other skip reasons
            // are not recorded.
            foreach (KeyValuePair<string, string> sk in plan.Skipped) if (sk.Value == "tier") rec.TierSkipped.Add(sk.Key);

            // Loads settings.txt fresh from disk, edits it, and only then replaces Store.Settings.
            SettingsStore ss = new SettingsStore(Path.Combine(Store.DataDir, "settings.txt"));
            foreach (KeyValuePair<string, string> kv in plan.Set)
            {
                // Only the first original value per key is kept, and null marks a key that did not
                // exist, so Undo can remove it again.
                if (!rec.Before.ContainsKey(kv.Key)) rec.Before[kv.Key] = ss.Get(kv.Key, null);
                ss.Set(kv.Key, kv.Value);
            }
            ss.Save();
            Store.Settings = ss;

            string logoPath = Path.Combine(Store.DataDir, "logo.png");
            if (plan.Logo != null)
            {
                // LogoBefore must be read before the write, or it would always be true.
                rec.Logo = true; rec.LogoBefore = File.Exists(logoPath);
                File.WriteAllBytes(logoPath, plan.Logo);
            }
            if (plan.Products != null)
            {
                List<string> added;
                // Store.WriteLock keeps the merge and the save of products together against other
                // writers; the change notice is sent after the lock is released.
                lock (Store.WriteLock)
                {
                    List<string> overwritten;
                    Store.Products = SettingsMove.MergeProducts(Store.Products, plan.Products, out added, out overwritten);
                    Store.SaveProducts();
                }
                rec.Products = true; rec.AddedProducts = added;
                Store.NotifyExternalChange();
            }
            if (plan.Users != null)
            {
                List<string> addedIds, replaced;
                List<User> merged = SettingsMove.MergeUsers(Store.Users, plan.Users, out addedIds, out replaced);
                Store.Users = merged;
                Store.SaveUsers();
                rec.Users = true; rec.AddedUsers = addedIds;
                // Names are looked up from the merged list, so the notice shows the names of the
                // users the merge just added.
                foreach (User u in merged) if (addedIds.Contains(u.Id)) rec.NewUserNames.Add(u.Name);
            }
            // The record is appended last, after every change, so it becomes the newest entry that
            // PingNonce and Undoable look at first.
            List<Record> hist = Records();
            hist.Add(rec);
            Save(hist);
            // The log line gives the source, the groups, the count of keys set and only the backup
            // folder's name.
            Store.Log("settings copied from " + rec.Source + " (" + string.Join(",", rec.Groups.ToArray()) + "): " + plan.Set.Count + " keys, backup " + Path.GetFileName(backup));
            return rec;
        }

        // ------------------------------------------------------------ undo

        /// <summary>Put this machines settings back as they were just before that paste.</summary>
        public static bool Undo(Record r, out string why)
        {
            // why stays "" on success; on refusal it holds the localized text shown to the
            // operator.
            why = "";
            lock (Gate)
            {
                // A record whose AppliedAt did not parse has UndoUntil at MinValue plus seven
                // days, which is long past, so it is refused here.
                if (r == null || r.Undone || DateTime.Now > r.UndoUntil) { why = L.T("sm_undo_gone"); return false; }
                // Without the backup folder, the logo, products and users cannot be restored, so
                // nothing is undone.
                if (!Directory.Exists(r.Backup)) { why = L.T("sm_undo_gone"); return false; }
                SettingsStore ss = new SettingsStore(Path.Combine(Store.DataDir, "settings.txt"));
                // Only keys listed in Before are touched. Keys the move did not set keep whatever
                // values they have now.
                foreach (KeyValuePair<string, string> kv in r.Before)
                {
                    if (kv.Value == null) ss.Remove(kv.Key);
                    else ss.Set(kv.Key, kv.Value);
                }
                ss.Save();
                Store.Settings = ss;

                if (r.Logo)
                {
                    string logoPath = Path.Combine(Store.DataDir, "logo.png");
                    string saved = Path.Combine(r.Backup, "logo.png");
                    // If a logo existed before, it is copied back from the backup over the current
                    // one. If that saved copy is missing, the current logo stays.
                    if (r.LogoBefore && File.Exists(saved)) File.Copy(saved, logoPath, true);
                    else if (!r.LogoBefore && File.Exists(logoPath))
                    {
                        // Undone at 14:05:09 gives logo-copied-140509.png inside the backup
                        // folder. The copied logo is moved there rather than deleted, and the move
                        // is skipped if that name already exists.
                        string keep = Path.Combine(r.Backup, "logo-copied-" + DateTime.Now.ToString("HHmmss", Fmt.Inv) + ".png");
                        if (!File.Exists(keep)) File.Move(logoPath, keep);
                    }
                }
                if (r.Products)
                {
                    string sp = Path.Combine(r.Backup, "products.txt");
                    // A missing products.txt in the backup counts as an empty saved list. The undo
                    // merge also gets the ids the move added.
                    List<Product> saved = File.Exists(sp) ? Tsv.ParseProducts(File.ReadAllLines(sp, Encoding.UTF8)) : new List<Product>();
                    lock (Store.WriteLock)
                    {
                        Store.Products = SettingsMove.UndoProducts(Store.Products, saved, r.AddedProducts);
                        Store.SaveProducts();
                    }
                    Store.NotifyExternalChange();
                }
                if (r.Users)
                {
                    string su = Path.Combine(r.Backup, "users.txt");
                    List<User> saved = new List<User>();
                    if (File.Exists(su))
                        foreach (string line in File.ReadAllLines(su, Encoding.UTF8))
                        {
                            // Lines that Tsv.ParseUserLine cannot read are skipped.
                            User u = Tsv.ParseUserLine(line);
                            if (u != null) saved.Add(u);
                        }
                    Store.Users = SettingsMove.UndoUsers(Store.Users, saved, r.AddedUsers);
                    Store.SaveUsers();
                }
                // Marking the record seen as well stops the notice from appearing again. After
                // this, PingNonce reports undone for this move when it is the newest.
                r.UndoneAt = Fmt.DateTime(DateTime.Now);
                r.Seen = true;
                Update(r);
                Store.Log("settings copied from " + r.Source + " were put back (" + string.Join(",", r.Groups.ToArray()) + ")");
            }
            // Tell the portal right away, so it stops counting this one.
            try { PhoneHome.SendAsync("ping", false); } catch (Exception ex) { Store.Log(ex); }
            return true;
        }
    }

    /// <summary>The operator is told, after the fact, that settings arrived. Cheaper than asking first and safer than silence.</summary>
    public class SettingsMovedForm : Form
    {
        /// <summary>
        /// The record shown; the keep and Escape paths mark it seen, and the undo path passes it to
        /// Undo.
        /// </summary>
        readonly SettingsMoveLocal.Record _r;
        /// <summary>
        /// Becomes true only after a successful Undo, and Run returns it to the caller.
        /// </summary>
        public bool UndoneNow;

        /// <summary>
        /// A null record shows nothing and returns false.
        /// </summary>
        public static bool Run(IWin32Window owner, SettingsMoveLocal.Record r)
        {
            if (r == null) return false;
            using (SettingsMovedForm f = new SettingsMovedForm(r)) { f.ShowDialog(owner); return f.UndoneNow; }
        }

        public SettingsMovedForm(SettingsMoveLocal.Record r)
        {
            _r = r;
            Ui.Setup(this, false);
            Text = L.T("sm_title");
            ClientSize = new Size(720, 470);
            TableLayoutPanel tbl = Ui.Table(1, 6);
            // The six rows hold the title, the notice, the undo deadline, the extra notes, an
            // empty row and the buttons; row 4 gets no control.
            Ui.Rows(tbl, 46, 100, 58, 96, -100, 60);
            tbl.Padding = new Padding(22, 14, 22, 14);
            tbl.BackColor = Ui.Panel;
            Label t = Ui.Lbl(L.T("sm_title"), 16, true, ContentAlignment.MiddleCenter);
            tbl.Controls.Add(t, 0, 0);

            // The notice names the source through SourceName and the copied groups through
            // SettingsMove.GroupWords.
            Label body = Ui.Lbl(L.T("sm_notice", r.SourceName, SettingsMove.GroupWords(r.Groups)), 12, true, ContentAlignment.MiddleCenter);
            body.ForeColor = Ui.BlueText;
            body.Margin = new Padding(2, 4, 2, 8);
            tbl.Controls.Add(body, 0, 1);

            // The deadline is formatted in invariant form and wrapped in TrialExtensionClient.Ltr
            // before being inserted into the localized text.
            Label back = Ui.Lbl(L.T("sm_backup_note", TrialExtensionClient.Ltr(r.UndoUntil.ToString("yyyy-MM-dd HH:mm", Fmt.Inv))), 10.5f, false, ContentAlignment.MiddleCenter);
            back.ForeColor = Ui.Gray;
            tbl.Controls.Add(back, 0, 2);

            StringBuilder note = new StringBuilder();
            if (r.NewUserNames.Count > 0) note.Append(L.T("sm_users_note", string.Join(L.T("list_comma"), r.NewUserNames.ToArray())));
            // A newline separates the new-users line from the tier line only when both are
            // present. With neither, the label is empty.
            if (r.TierSkipped.Count > 0) { if (note.Length > 0) note.Append("\n"); note.Append(L.T("sm_tier_note", string.Join(", ", r.TierSkipped.ToArray()))); }
            Label n = Ui.Lbl(note.ToString(), 10.5f, false, ContentAlignment.MiddleCenter);
            n.ForeColor = Ui.OrangeText;
            n.Margin = new Padding(2, 8, 2, 2);
            tbl.Controls.Add(n, 0, 3);

            TableLayoutPanel btns = Ui.Table(2, 1);
            Ui.Cols(btns, -50, -50);
            Button undo = Ui.Btn(L.T("sm_undo"), 13, Ui.LightGray, Ui.Red, delegate { DoUndo(); });
            undo.Dock = DockStyle.Fill;
            // CanUndo is checked once, when the form is built, and the button state is not
            // refreshed while the form is open.
            undo.Enabled = r.CanUndo;
            Button keep = Ui.Btn(L.T("sm_keep"), 13, Ui.Green, Color.White, delegate { SettingsMoveLocal.MarkSeen(_r); Close(); });
            keep.Dock = DockStyle.Fill;
            btns.Controls.Add(keep, 0, 0);
            btns.Controls.Add(undo, 1, 0);
            tbl.Controls.Add(btns, 0, 5);
            Controls.Add(tbl);
            // Enter triggers keep.
            AcceptButton = keep;
        }

        /// <summary>
        /// The sequence is admin check, confirmation, then the undo. A refusal shows its reason and
        /// leaves the form open.
        /// </summary>
        void DoUndo()
        {
            if (!Ui.RequireAdmin(this)) return;
            if (!BigMsg.Confirm(this, L.T("sm_undo_confirm", _r.SourceName))) return;
            string why;
            if (!SettingsMoveLocal.Undo(_r, out why)) { BigMsg.Info(this, why); return; }
            UndoneNow = true;
            // The logo and customer screens are refreshed so the restored values show; failures
            // here are only logged.
            try { Ui.ResetLogo(); CustomerScreens.Apply(); } catch (Exception ex) { Store.Log(ex); }
            BigMsg.Info(this, L.T("sm_undone"));
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape counts as keep. Closing the window another way leaves Seen unchanged, so
            // NoticeDue still returns the record.
            if (keyData == Keys.Escape) { SettingsMoveLocal.MarkSeen(_r); Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
