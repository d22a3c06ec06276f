/*
 * Keeps the till's in-memory catalogue, customers, users, settings, shift and subscription in step
 * with a remote service, and sends the till's writes there. Every remote call goes through Call,
 * which moves State between Online, Offline and Maintenance. A failure starts a two-second probe
 * timer; the next success stops it and, on a worker thread, replays the offline queue, reads
 * missed changes from ChangeId onward and restarts or kicks the live socket. Bundle loads, feed
 * messages and pushes replace or patch Store's lists together with private snapshot and version
 * maps, mostly under _lock, and feed work reaches the Sync window thread through Post. Product
 * pictures are downloaded by one background thread into a local .jpg cache. Sales, voids, returns
 * and new customers fall back to CloudOffline when the call cannot get through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// The till's connection to SolsaTec Cloud. It holds the paired identity, the
    /// bundle of products, customers, users and settings the till sells from, and
    /// the live change feed, and it sends the commands that write to the Cloud.
    ///
    /// If a sale, void or return fails because there is no connection or because
    /// the Cloud is in maintenance, it is put in the local queue so no sale is
    /// lost; when the connection returns the queue is sent.
    ///
    /// A till whose subscription is read-only cannot sell or change anything.
    /// </summary>
    public static class CloudLink
    {
        public static bool PlainFiles;

        public enum ConnState { Online, Offline, Maintenance }

        /// <summary>
        /// Starts as Online so the first call is attempted. Only MarkUp and MarkDown change it, and
        /// it goes back to Online only through MarkUp.
        /// </summary>
        public static ConnState State = ConnState.Online;
        /// <summary>
        /// Stamped only when the state leaves Online. A move from Offline to Maintenance therefore
        /// keeps the time of the first failure, which MarkUp reports as the outage length.
        /// </summary>
        public static DateTime DownSince = DateTime.MinValue;
        /// <summary>
        /// Text of the last failure; MarkUp resets it to empty.
        /// </summary>
        public static string LastError = "";
        /// <summary>
        /// Set by every successful call or health probe, even when the state was already Online.
        /// </summary>
        public static DateTime LastOk = DateTime.MinValue;

        public const string ModeKey = "mode";

        /// <summary>
        /// Null until Init finds a stored identity or Pair registers one; DeleteIdentity sets it
        /// and Api back to null. While it is null, ApiBase falls back to the cloud_api setting.
        /// </summary>
        public static CloudIdentity Identity;
        /// <summary>
        /// Built only together with Identity, so a non-null Api always has a paired identity behind
        /// it. Call refuses to run while it is null.
        /// </summary>
        public static CloudClient Api;
        /// <summary>
        /// Set by a successful online SignIn. It is cleared by SignOut and by a device logout
        /// message for this device.
        /// </summary>
        public static CloudLogin Login;
        /// <summary>
        /// Holds only an open shift: ApplyBundle and SignIn turn a closed one into null, and
        /// ApplyShift replaces it when this device opens or closes one.
        /// </summary>
        public static CloudShift Shift;
        /// <summary>
        /// Replaced wholesale by each applied bundle. A readonly refusal seen by Call or
        /// NoteReadOnly switches ReadOnly on, and a sub feed message updates it in place.
        /// </summary>
        public static CloudSubscription Subscription = new CloudSubscription();
        /// <summary>
        /// Taken from each applied bundle.
        /// </summary>
        public static string DeviceName = "";
        /// <summary>
        /// Last change id this till has applied. After being offline the till reads
        /// the changes it missed from here on, in order.
        /// </summary>
        public static long ChangeId;

        public static string CloudSettingsBranch = "main";
        /// <summary>
        /// The last bundle handed to ApplyBundle, whether it came from the network or from the
        /// offline cache.
        /// </summary>
        public static CloudBundle LastBundle;

        // ------------------------------------------------------------ connection

        static readonly object _lock = new object();
        /// <summary>
        /// Copy of each product as last agreed with the Cloud, keyed by id and guarded by _lock.
        /// PushProducts compares the live Store.Products against these copies to choose between
        /// create, patch and delete. Every path that takes a server value, such as stock, a barcode
        /// or a picture, writes it into the copy as well, so it is not later mistaken for a local
        /// edit.
        /// </summary>
        static readonly Dictionary<string, Product> _snapshot = new Dictionary<string, Product>();
        /// <summary>
        /// Server version per product id, sent back as the v value of a patch. A product the bundle
        /// gave no version for gets 0.
        /// </summary>
        static readonly Dictionary<string, long> _versions = new Dictionary<string, long>();
        /// <summary>
        /// Ids the Cloud has numbered. PushCustomers creates only those customers whose id is
        /// missing from this set.
        /// </summary>
        static readonly HashSet<string> _customerIds = new HashSet<string>();
        /// <summary>
        /// Product ids whose picture changed locally and still needs an upload or a delete. The
        /// value is always true, so this is used as a set, guarded by _lock.
        /// </summary>
        static readonly Dictionary<string, bool> _pictures = new Dictionary<string, bool>();
        /// <summary>Product ids whose on-hand value was edited at this till since the last push.</summary>
        static readonly HashSet<string> _stockEdits = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Posted to this window, so the rest of the till stays single-threaded.</summary>
        public static Control Sync;

        /// <summary>
        /// StateChanged and DataChanged are raised through Post and so reach the Sync window
        /// thread. SessionLost is raised from the device logout message, and SessionChanged only by
        /// RaiseSessionChanged, on whatever thread calls it.
        /// </summary>
        public static event EventHandler StateChanged;
        public static event EventHandler DataChanged;
        public static event EventHandler SessionLost;
        public static event EventHandler SessionChanged;

        // -------------------------------------------------------------- pictures

        /// <summary>
        /// Where pictures fetched from the Cloud are cached. They are plain .jpg files
        /// under the till's own images folder, so once one is here the till shows it
        /// entirely offline. The name is taken from the picture's own <c>img</c> key.
        /// </summary>
        public const string PictureFolder = "cloud";

        /// <summary>Largest picture accepted from the Cloud.</summary>
        public const int PictureMaxBytes = 2 * 1024 * 1024;

        /// <summary>Bounded so a stuck transfer cannot pin the worker thread.</summary>
        public const int PictureTimeoutMs = 15000;

        /// <summary>
        /// Accepts exactly 64 lowercase hex characters followed by .webp or .jpg. The capture group
        /// keeps only the hex part, so a cached file is always named with that hex and .jpg
        /// whatever extension the key had.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex PictureKeyRx =
            new System.Text.RegularExpressions.Regex("^([0-9a-f]{64})\\.(webp|jpg)$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Guards the picture maps, queue and failure list below. PictureArrived takes it while
        /// already holding _lock; in this class nothing takes _lock while holding it.
        /// </summary>
        static readonly object _picLock = new object();
        /// <summary>
        /// Product id to the img key that product was last given. PictureArrived uses it to find
        /// which products a finished download belongs to.
        /// </summary>
        static readonly Dictionary<string, string> _picKeyOf = new Dictionary<string, string>();
        /// <summary>
        /// img key to the img_url_480 address the service gave for it. An answer without that
        /// address leaves an earlier entry in place.
        /// </summary>
        static readonly Dictionary<string, string> _picUrl = new Dictionary<string, string>();
        /// <summary>
        /// Keys waiting to be fetched, in arrival order. The worker peeks at the head and removes a
        /// key only after its attempt ends.
        /// </summary>
        static readonly Queue<string> _picQueue = new Queue<string>();
        /// <summary>
        /// Mirrors the queue so QueuePicture can drop a duplicate key in constant time. A key stays
        /// in it during its fetch as well.
        /// </summary>
        static readonly HashSet<string> _picQueued = new HashSet<string>();
        /// <summary>
        /// Time of each key's last failed fetch. QueuePicture ignores the key for ten minutes after
        /// that time, and a later success removes the entry.
        /// </summary>
        static readonly Dictionary<string, DateTime> _picFailed = new Dictionary<string, DateTime>();
        /// <summary>
        /// Auto-reset: one Set wakes the worker from one wait, and a Set made while it is busy lets
        /// the next wait return at once.
        /// </summary>
        static readonly AutoResetEvent _picWake = new AutoResetEvent(false);
        /// <summary>
        /// Created once, on the first queued key, and never replaced.
        /// </summary>
        static Thread _picWorker;

        /// <summary>
        /// Both counters are incremented only on the picture worker thread.
        /// </summary>
        public static int PicturesFetched;
        public static int PicturesFailed;

        public static string PictureDir
        {
            // Resolves to DataDir\images\cloud, the folder the names from PictureName point into.
            get { return Path.Combine(Path.Combine(Store.DataDir, "images"), PictureFolder); }
        }

        /// <summary>Relative path of a cached picture for this <c>img</c> key, or null.</summary>
        public static string PictureName(string key)
        {
            // A null key is matched as an empty string and fails. For example, a key of 64 hex
            // characters ending in .webp yields cloud\ followed by those hex characters and .jpg,
            // because FetchPicture always asks for a jpg.
            System.Text.RegularExpressions.Match m = PictureKeyRx.Match(key ?? "");
            if (!m.Success) return null;
            return "cloud\\" + m.Groups[1].Value + ".jpg";
        }

        public static bool IsCachedPicture(string image)
        {
            // Both separators are accepted because PicturePath turns forward slashes into
            // backslashes before opening the file.
            return !string.IsNullOrEmpty(image)
                && (image.StartsWith("cloud\\", StringComparison.OrdinalIgnoreCase)
                    || image.StartsWith("cloud/", StringComparison.OrdinalIgnoreCase));
        }

        static string PicturePath(string image)
        {
            // The image name is relative to the images folder. Forward slashes are turned into
            // backslashes, so both spellings open the same file.
            return Path.Combine(Path.Combine(Store.DataDir, "images"), image.Replace('/', '\\'));
        }

        static Dictionary<string, object> PictureJson(object answer, string arrayKey)
        {
            // An empty map when there is no answer. Rows without an id are skipped, and a repeated
            // id keeps the last row.
            Dictionary<string, object> map = new Dictionary<string, object>();
            if (answer == null) return map;
            foreach (object row in JsonText.Arr(answer, arrayKey))
            {
                string id = JsonText.Str(row, "id");
                if (id.Length > 0) map[id] = row;
            }
            return map;
        }

        /// <summary>
        /// Point a product at its cached picture. If the file is not in the cache yet
        /// the product keeps its own image for now and the picture is fetched in the
        /// background; the fetch is never awaited, so the screen never waits on it.
        /// </summary>
        public static void ResolvePicture(Product p, object json, string shown)
        {
            // Without an img key the product keeps whatever Image CloudMap gave it, and nothing is
            // queued.
            if (p == null || json == null || !JsonText.Has(json, "img")) return;
            string key = JsonText.Str(json, "img");
            string url = JsonText.Str(json, "img_url_480");
            string onFile;
            // The new key is recorded before any file check, so PictureArrived can match this
            // product when the download ends. onFile keeps the key the product had before.
            lock (_picLock)
            {
                _picKeyOf.TryGetValue(p.Id, out onFile);
                _picKeyOf[p.Id] = key;
                // An empty address leaves any earlier address for this key in place. With none at
                // all, FetchPicture builds a path from the tenant and the key.
                if (url.Length > 0) _picUrl[key] = url;
            }
            string name = PictureName(key);
            if (name == null)
            {
                // A picture key we cannot map to a local file must not be shown as a
                // path the form cannot open: the local product image takes over.
                if (IsCachedPicture(p.Image) || PictureName(onFile) != null) p.Image = "";
                return;
            }
            // Cache hit: the product points at the file at once and nothing is queued.
            if (File.Exists(PicturePath(name)))
            {
                p.Image = name;
                return;
            }
            // While the new picture downloads, the product keeps showing its previous cached
            // picture if that file still exists. Otherwise it keeps the Image value it came with.
            if (IsCachedPicture(shown) && File.Exists(PicturePath(shown)))
                p.Image = shown;
            QueuePicture(key);
        }

        static void QueuePicture(string key)
        {
            lock (_picLock)
            {
                // A key already waiting or being fetched is not added twice.
                if (_picQueued.Contains(key)) return;
                DateTime lastBad;
                // For example, a key whose last fetch failed four minutes ago is dropped here. One
                // that failed eleven minutes ago is queued again.
                if (_picFailed.TryGetValue(key, out lastBad)
                    && lastBad > DateTime.Now.AddMinutes(-10)) return;
                _picQueued.Add(key);
                _picQueue.Enqueue(key);
                // The worker is started lazily under the same lock, so only one is ever made. It
                // is a background thread, so it does not keep the process alive, and it runs below
                // normal priority.
                if (_picWorker == null)
                {
                    _picWorker = new Thread(PictureWorker);
                    _picWorker.IsBackground = true;
                    _picWorker.Priority = ThreadPriority.BelowNormal;
                    _picWorker.Name = "cloud-pictures";
                    _picWorker.Start();
                }
            }
            // Set after the lock is released. The worker then wakes from its idle or offline wait
            // at once instead of waiting for the timeout.
            _picWake.Set();
        }

        static void PictureWorker()
        {
            // Loops for the life of the process, fetching one key at a time in queue order.
            while (true)
            {
                try
                {
                    string key = null;
                    lock (_picLock)
                        if (_picQueue.Count > 0) key = _picQueue.Peek();
                    // Idle: wait for a wake or 30 seconds, then look again.
                    if (key == null) { _picWake.WaitOne(30000); continue; }
                    // While the till is offline or unpaired, the key stays at the head and the
                    // worker checks again every three seconds.
                    if (Api == null || !Online) { _picWake.WaitOne(3000); continue; }
                    string error = null;
                    try { FetchPicture(key); } catch (Exception ex) { error = ex.Message; }
                    lock (_picLock)
                    {
                        // Removed only if it is still the head, which it is unless the queue
                        // changed meanwhile.
                        if (_picQueue.Count > 0 && _picQueue.Peek() == key) _picQueue.Dequeue();
                        _picQueued.Remove(key);
                        // A failure starts the ten-minute hold in QueuePicture; a success clears
                        // any earlier hold.
                        if (error != null) _picFailed[key] = DateTime.Now; else _picFailed.Remove(key);
                    }
                    if (error != null)
                    {
                        PicturesFailed++;
                        // Every queued key matched PictureKeyRx, so it has at least 64 characters
                        // and the 12-character prefix is always available.
                        Store.Log("cloud picture " + key.Substring(0, 12) + ": " + error);
                        continue;
                    }
                    PicturesFetched++;
                    string fetched = key;
                    // PictureArrived walks Store.Products, so it is sent to the window thread
                    // instead of running here.
                    Post(delegate { PictureArrived(fetched); });
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Only ever runs on the picture worker thread, so it may block for as long as
        /// the transfer takes without holding anything the till needs.
        /// </summary>
        static void FetchPicture(string key)
        {
            // The key passed PictureKeyRx before it was queued, so PictureName does not return
            // null here. When the file already exists, for example fetched for another product
            // with the same key, no download is made and the worker still counts it as fetched.
            string file = PicturePath(PictureName(key));
            if (File.Exists(file)) return;
            string relative;
            lock (_picLock)
                if (!_picUrl.TryGetValue(key, out relative)) relative = null;
            string path = "";
            // Only the part from /media/ on is kept, and the host is always taken from ApiBase.
            // For example, /api/media/t/k?w=480 becomes /media/t/k?w=480, and the final address is
            // ApiBase plus /media/t/k?w=480&f=jpg.
            int cut = (relative ?? "").IndexOf("/media/", StringComparison.Ordinal);
            if (cut >= 0) path = relative.Substring(cut);
            else if (Identity != null) path = "/media/" + Identity.Tenant + "/" + key + "?w=480";
            else throw new InvalidOperationException("no picture address");
            // The f=jpg parameter joins any query already on the path with & and starts a new one
            // with ?.
            string sep = path.IndexOf('?') >= 0 ? "&" : "?";
            string url = ApiBase.TrimEnd('/') + path + sep + "f=jpg";
            WebDiag.EnableTls12();
            System.Net.HttpWebRequest request =
                (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            request.Method = "GET";
            // Timeout bounds the wait for the response; ReadWriteTimeout bounds each read of the
            // body.
            request.Timeout = PictureTimeoutMs;
            request.ReadWriteTimeout = PictureTimeoutMs;
            request.UserAgent = BrandPack.UserAgent(WebServer.Version);
            request.KeepAlive = false;
            byte[] bytes;
            using (System.Net.HttpWebResponse response =
                   (System.Net.HttpWebResponse)request.GetResponse())
            {
                // A response with no declared length reports -1 and passes this check. The read
                // loop below still enforces the limit.
                if (response.ContentLength > PictureMaxBytes)
                    throw new InvalidOperationException(
                        "picture larger than " + PictureMaxBytes.ToString() + " bytes");
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream mem = new MemoryStream())
                {
                    byte[] buffer = new byte[32 * 1024];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        mem.Write(buffer, 0, read);
                        // Checked after each 32 KB chunk, so at most the limit plus one chunk is
                        // held before the transfer is abandoned.
                        if (mem.Length > PictureMaxBytes)
                            throw new InvalidOperationException(
                                "picture larger than " + PictureMaxBytes.ToString() + " bytes");
                    }
                    bytes = mem.ToArray();
                }
            }
            // Only ever kept if it is really a picture; a broken file is never shown.
            using (MemoryStream test = new MemoryStream(bytes))
            using (System.Drawing.Image probe = System.Drawing.Image.FromStream(test))
            {
                if (probe.Width <= 0 || probe.Height <= 0)
                    throw new InvalidOperationException("not a picture");
            }
            string dir = Path.GetDirectoryName(file);
            Directory.CreateDirectory(dir);
            // Same folder so the rename is atomic; a half-written file is never opened.
            string tmp = file + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".part";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, file);
        }

        /// <summary>Main thread: a picture landed, point the product at it and redraw.</summary>
        static void PictureArrived(string key)
        {
            // A key that does not map to a cache name changes nothing.
            string name = PictureName(key);
            if (name == null) return;
            Ui.ForgetProductImage(name);
            bool changed = false;
            // Lock order is _lock first, then _picLock, the same order ApplyBundle uses when it
            // calls ResolvePicture.
            lock (_lock)
            {
                foreach (Product p in Store.Products)
                {
                    lock (_picLock)
                    {
                        string got;
                        // Only products whose latest key is this one are repointed. A product
                        // given a different key since the download began keeps its image.
                        if (!_picKeyOf.TryGetValue(p.Id, out got) || got != key) continue;
                    }
                    if (p.Image != name)
                    {
                        p.Image = name;
                        changed = true;
                        Product snap;
                        // The snapshot is given the same name, so the cached file is not seen as a
                        // local picture change at the next push.
                        if (_snapshot.TryGetValue(p.Id, out snap)) snap.Image = name;
                    }
                }
            }
            // Data listeners are told only when some product actually changed its image.
            if (changed) RaiseData();
        }

        /// <summary>
        /// Send one product as pushed, with a picture from the local cache taken
        /// away. The caller's product and snapshot are left untouched.
        /// </summary>
        static JsonObj ProductJsonForPush(Product p, long v, bool withStock)
        {
            JsonObj json = CloudMap.ProductToJson(p, v, withStock);
            // A cache name is a path on this till only, so an empty image is sent instead. Real
            // uploads go through PushPictures.
            if (IsCachedPicture(p.Image)) json.Set("image", "");
            return json;
        }

        static JsonObj ProductPatchForPush(Product p, Product snap, long v, bool withStock)
        {
            JsonObj patch = CloudMap.ProductPatch(p, snap, v, withStock);
            // The image field is dropped from the patch when the live image is a cache name. Any
            // other image change is still sent.
            if (patch.ContainsKey("image") && IsCachedPicture(p.Image)) patch.Remove("image");
            return patch;
        }

        public static string DefaultApi
        {
            get { return BrandPack.ApiUrl; }
        }

        /// <summary>The app origin the till opens web pages on when none is configured.</summary>
        public static string DefaultApp
        {
            get { return BrandPack.AppUrl; }
        }

        static string IdentityPath
        {
            // Plain key=value lines that LoadIdentity reads and SaveIdentity writes.
            get { return Path.Combine(Store.DataDir, "cloud.txt"); }
        }

        /// <summary>A second-factor key: tying the file to the machine is the aim.</summary>
        static byte[] Entropy(string device)
        {
            // The device id is folded into the protection entropy, so the secret decrypts only
            // with the same device string on the same machine.
            return Encoding.UTF8.GetBytes("solsatec-cloud-device|" + device);
        }

        public static CloudIdentity LoadIdentity()
        {
            try
            {
                // No file means the till is not paired.
                if (!File.Exists(IdentityPath)) return null;
                Dictionary<string, string> kv = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(IdentityPath, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    // Each line is split at its first =, so values may contain = themselves. Lines
                    // with no = or starting with =, such as the header comment, are skipped, and a
                    // repeated key keeps its last value.
                    if (eq > 0) kv[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                CloudIdentity id = new CloudIdentity();
                id.ApiBase = Get(kv, "api");
                id.Device = Get(kv, "device");
                id.Tenant = Get(kv, "tenant");
                id.Branch = Get(kv, "branch");
                id.Role = Get(kv, "role");
                id.Name = Get(kv, "name");
                // An empty branch becomes main.
                if (id.Branch.Length == 0) id.Branch = "main";
                string secret = Get(kv, "secret");
                // dpapi: values are base64 data decrypted with machine scope, and plain: values
                // are hex. With any other prefix Secret is left unset, and the identity is
                // returned only if Paired still holds.
                if (secret.StartsWith("dpapi:"))
                    id.Secret = ProtectedData.Unprotect(
                        Convert.FromBase64String(secret.Substring(6)), Entropy(id.Device),
                        DataProtectionScope.LocalMachine);
                else if (secret.StartsWith("plain:"))
                    id.Secret = TillSigning.FromHex(secret.Substring(6));
                return id.Paired ? id : null;
            }
            catch (Exception ex)
            {
                Store.Log("cloud identity: " + ex.Message);
                return null;
            }
        }

        static string Get(Dictionary<string, string> kv, string k)
        {
            string v;
            return kv.TryGetValue(k, out v) ? v : "";
        }

        public static void SaveIdentity(CloudIdentity id)
        {
            // Writes the same keys LoadIdentity reads, each value as given.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# SolsaTec Cloud: this till's identity. Never copy this file to another PC: pair it there instead.");
            sb.Append("api=").AppendLine(id.ApiBase);
            sb.Append("device=").AppendLine(id.Device);
            sb.Append("tenant=").AppendLine(id.Tenant);
            sb.Append("branch=").AppendLine(id.Branch);
            sb.Append("role=").AppendLine(id.Role);
            sb.Append("name=").AppendLine(id.Name);
            string secret;
            // If machine-scope protection throws, the secret is written as hex under the plain:
            // prefix, which LoadIdentity also reads back.
            try
            {
                secret = "dpapi:" + Convert.ToBase64String(ProtectedData.Protect(
                    id.Secret, Entropy(id.Device), DataProtectionScope.LocalMachine));
            }
            catch (Exception ex)
            {
                Store.Log("cloud identity: DPAPI failed, keeping the secret in the clear: " + ex.Message);
                secret = "plain:" + TillSigning.Hex(id.Secret);
            }
            sb.Append("secret=").AppendLine(secret);
            Events.WriteDurable(IdentityPath, sb.ToString());
        }

        public static void DeleteIdentity()
        {
            // A failed delete is logged and does not stop the rest of the reset.
            try { if (File.Exists(IdentityPath)) File.Delete(IdentityPath); }
            catch (Exception ex) { Store.Log(ex); }
            // The offline queue is not touched here; only the count still waiting is logged.
            if (CloudOffline.Pending > 0)
                Store.Log("cloud identity removed with " + CloudOffline.Pending.ToString()
                    + " queued command(s) still in data\\queue.tsv (kept)");
            CloudOffline.ClearCache();
            Identity = null;
            Api = null;
        }

        public static string ApiBase
        {
            // While paired, the identity's address wins over the cloud_api setting.
            get { return Identity != null ? Identity.ApiBase : Store.Settings.Get("cloud_api", DefaultApi); }
        }

        /// <summary>
        /// The origin used for web links the till opens in a browser. When the api
        /// origin was left at the default, the app origin came from BrandPack; when
        /// an operator changed the api origin to another SolsaTec Cloud, the app origin
        /// follows it.
        /// </summary>
        public static string AppUrl
        {
            get {
                // An explicit cloud_app setting wins, without its trailing slash. Otherwise a
                // trimmed ApiBase equal to DefaultApi maps to DefaultApp, and any other ApiBase is
                // used as the app origin itself.
                string a = Store.Settings != null ? Store.Settings.Get("cloud_app", "").Trim() : "";
                if (a.Length > 0) return a.TrimEnd('/');
                string api = ApiBase.TrimEnd('/');
                if (api == DefaultApi) return DefaultApp;
                return api;
            }
        }

        public static bool Paired
        {
            get { return Identity != null && Identity.Paired; }
        }

        public static bool Init()
        {
            // With no stored identity, Api stays null and the caller gets false.
            Identity = LoadIdentity();
            if (Identity == null) return false;
            Api = new CloudClient(new HttpCloudTransport(), Identity, Events.NextSeq);
            CloudOffline.Init();
            return true;
        }

        /// <summary>Pair this PC with a branch.</summary>
        public static CloudIdentity Pair(string apiBase, string code, string name)
        {
            // Surrounding spaces and trailing slashes are removed; an empty address means
            // DefaultApi.
            apiBase = (apiBase ?? "").Trim().TrimEnd('/');
            if (apiBase.Length == 0) apiBase = DefaultApi;
            // Register throws on a refused or failed pairing before anything is saved, so the till
            // stays as it was.
            CloudIdentity id = CloudClient.Register(new HttpCloudTransport(), apiBase, code,
                Store.MachineCode(), name, Environment.OSVersion.VersionString, Events.TillId);
            // The identity is written to disk before it is made current.
            SaveIdentity(id);
            Identity = id;
            Api = new CloudClient(new HttpCloudTransport(), id, Events.NextSeq);
            CloudOffline.Init();
            return id;
        }

        public static void Stop()
        {
            // Each field is set to null before its object is stopped or disposed, so later readers
            // find nothing half-stopped.
            CloudSocket s = _socket;
            _socket = null;
            if (s != null) s.Stop();
            System.Threading.Timer t = _probe;
            _probe = null;
            if (t != null) t.Dispose();
            // The cache is saved only while paired.
            if (Identity != null) CloudOffline.SaveCacheNow();
        }

        // --------------------------------------------------------- the bundle

        /// <summary>
        /// Load everything the till has in the Cloud and make it the till's data,
        /// then start the live feed.
        /// </summary>
        public static CloudBundle LoadBundle()
        {
            // Runs on the caller's thread, and ApplyBundle is called directly, under _lock,
            // instead of being posted.
            object raw = Call(delegate { return Api.Get("/v1/till/bundle"); });
            CloudBundle b = CloudBundle.Parse(raw);
            ApplyBundle(b, raw);
            // StartSocket does nothing if the feed is already running.
            StartSocket();
            RaiseData();
            return b;
        }

        /// <summary>Re-read the bundle and apply it to the running till.</summary>
        public static void RefreshBundle()
        {
            // A call failure throws before anything changes. The apply is posted to the window
            // thread, and RaiseData posts after it, so on that thread the data is in place before
            // DataChanged fires.
            object raw = Call(delegate { return Api.Get("/v1/till/bundle"); });
            CloudBundle b = CloudBundle.Parse(raw);
            Post(delegate { ApplyBundle(b, raw); });
            RaiseData();
        }

        /// <summary>
        /// Try to start from the cached bundle. Only succeeds if a bundle has
        /// been stored before.
        /// </summary>
        public static bool LoadBundleFromCache()
        {
            string session;
            // Returns null when nothing was cached, and the till keeps its current data.
            CloudBundle b = CloudOffline.LoadCache(out session);
            if (b == null) return false;
            // No raw answer is given, so pictures are not resolved and products keep their cached
            // image names.
            ApplyBundle(b, null);
            // The stored session is reused so a later connection can carry on without a new
            // sign-in.
            if (Api != null && session.Length > 0) Api.Session = session;
            CloudOffline.FromCache = true;
            Store.Log("cloud: started from the cached bundle of " + CloudOffline.CachedAt
                + " (" + b.Products.Count.ToString() + " products, " + b.Customers.Count.ToString()
                + " customers, " + b.Users.Count.ToString() + " accounts)");
            // Starting from cache counts as offline, which also starts the probe timer that
            // notices when the service answers.
            MarkDown(ConnState.Offline, "start from cache");
            RaiseData();
            return true;
        }

        static void ApplyBundle(CloudBundle b, object raw)
        {
            lock (_lock)
            {
                // Pictures are resolved only for a bundle read from the network, because only that
                // has the img keys.
                if (raw != null)
                {
                    Dictionary<string, object> picJson = PictureJson(raw, "products");
                    // The picture a product showed when the bundle arrived, by id: the
                    // fallback while its new picture is fetched.
                    Dictionary<string, string> shown = new Dictionary<string, string>();
                    // Captured before Store.Products is replaced, so the old picture can be kept
                    // on screen while a new one downloads.
                    foreach (Product old in Store.Products)
                        if (old != null) shown[old.Id] = old.Image;
                    foreach (Product p in b.Products)
                    {
                        object json;
                        picJson.TryGetValue(p.Id, out json);
                        string was;
                        shown.TryGetValue(p.Id, out was);
                        ResolvePicture(p, json, was);
                    }
                }
                LastBundle = b;
                // A bundle reporting change id 0 leaves the current ChangeId as it is.
                if (b.ChangeId > 0) ChangeId = b.ChangeId;
                Subscription = b.Subscription;
                Shift = b.Shift != null && !b.Shift.IsClosed ? b.Shift : null;
                DeviceName = b.DeviceName;
                Store.Products = b.Products;
                Store.Promotions = b.Promotions;
                _snapshot.Clear();
                _versions.Clear();
                foreach (Product p in b.Products)
                {
                    // The snapshot holds copies, so later edits to the live products do not change
                    // what PushProducts compares against.
                    _snapshot[p.Id] = CloudMap.CopyProduct(p);
                    long v;
                    _versions[p.Id] = b.Versions.TryGetValue(p.Id, out v) ? v : 0;
                }
                Store.Customers = b.Customers;
                _customerIds.Clear();
                foreach (Customer c in b.Customers) _customerIds.Add(c.Id);
                Store.Users = b.Users;
                // Suppliers are always emptied when a bundle is applied.
                Store.Suppliers = new List<Supplier>();
                CloudSettings cs = Store.Settings as CloudSettings;
                if (cs != null) cs.ReplaceCloud(b.Settings, b.NoPrintCategories);
                Store.ExternalChange = false;
                // The signed-in user is repointed to the new object with the same id, so role or
                // permission changes apply at once. If the id is gone, the old object stays.
                if (Session.Current != null)
                {
                    User again = Store.FindUser(Session.Current.Id);
                    if (again != null) Session.Current = again;
                }
            }
            // Runs after the settings were replaced.
            L.Init();
        }

        /// <summary>Per-product versions, handed to the queue as optimistic-lock metadata.</summary>
        public static Dictionary<string, long> VersionsSnapshot()
        {
            // A copy is made under the lock, so the caller can keep it while the live map changes.
            lock (_lock) return new Dictionary<string, long>(_versions);
        }

        /// <summary>Main thread, after adding a customer the Cloud numbered.</summary>
        public static void NoteCustomer(Customer c)
        {
            lock (_lock) _customerIds.Add(c.Id);
        }

        /// <summary>Main thread, after a call that did not settle a queued command.</summary>
        public static void NoteNetworkFailure(CloudException ex)
        {
            // A null exception changes nothing. Network failures mean Offline; anything else means
            // Maintenance.
            if (ex != null) MarkDown(ex.Network ? ConnState.Offline : ConnState.Maintenance, ex.Text);
        }

        public static void NoteReadOnly(CloudException ex)
        {
            // The refusal itself proves the service answered.
            MarkUp();
            // StateChanged is raised only on the first switch into read-only.
            if (!Subscription.ReadOnly)
            {
                Subscription.ReadOnly = true;
                string status = ex != null ? ex.DetailStr("status") : "";
                if (status.Length > 0) Subscription.Status = status;
                RaiseState();
            }
        }

        /// <summary>Read the whole catalogue from the Cloud again and make it the till's.</summary>
        public static void RefreshProducts()
        {
            // Runs on the calling thread and throws on failure before anything local changes.
            object raw = Call(delegate { return Api.Get("/v1/products?include=stock"); });
            List<object> rows = JsonText.Arr(raw, "items");
            lock (_lock)
            {
                List<Product> products = new List<Product>();
                _snapshot.Clear();
                _versions.Clear();
                foreach (object row in rows)
                {
                    // Rows flagged deleted and rows that yield no product id are left out, so they
                    // disappear from the till.
                    if (JsonText.Bool(row, "deleted")) continue;
                    Product p = CloudMap.ProductFromJson(row);
                    if (p == null || p.Id.Length == 0) continue;
                    Product old = Store.FindById(p.Id);
                    // The previous image of the same product is the fallback shown while a new
                    // picture downloads.
                    ResolvePicture(p, row, old != null ? old.Image : null);
                    products.Add(p);
                    _snapshot[p.Id] = CloudMap.CopyProduct(p);
                    _versions[p.Id] = CloudMap.ProductVersion(row);
                }
                // Sorted by Order, the same ordering the feed restores after each product change.
                products.Sort(delegate(Product a, Product b) { return a.Order.CompareTo(b.Order); });
                Store.Products = products;
            }
            RaiseData();
        }

        /// <summary>
        /// Run one Cloud call while keeping the connection state true to what it saw:
        /// a network failure takes the till offline at once, a server-side failure
        /// takes it to the maintenance banner, anything the server actually
        /// answered -- including refusals -- proves the link is up.
        /// </summary>
        public static T Call<T>(Func<T> f)
        {
            // Throws InvalidOperationException rather than CloudException. The callers that queue
            // on network failures only catch CloudException, so an unpaired till is not queued
            // here.
            if (Api == null) throw new InvalidOperationException("cloud: not paired");
            try
            {
                T r = f();
                MarkUp();
                return r;
            }
            catch (CloudException ex)
            {
                // Network failures mean Offline, server-side failures mean Maintenance, and any
                // other CloudException is a real answer that proves the link is up.
                if (ex.Network) MarkDown(ConnState.Offline, ex.Text);
                else if (ex.ServerSide) MarkDown(ConnState.Maintenance, ex.Text);
                else
                {
                    MarkUp();
                    // A readonly refusal switches the subscription to read-only once and raises
                    // StateChanged. The exception is then rethrown like any other.
                    if (ex.Code == "readonly" && !Subscription.ReadOnly)
                    {
                        Subscription.ReadOnly = true;
                        string status = ex.DetailStr("status");
                        if (status.Length > 0) Subscription.Status = status;
                        RaiseState();
                    }
                }
                // The original exception goes on to the caller, which decides whether to queue.
                throw;
            }
        }

        public static void Call(Action a)
        {
            // Adapts a void action to the generic Call so the same state handling applies.
            Call(delegate { a(); return true; });
        }

        /// <summary>True while the Cloud answers.</summary>
        public static bool Online
        {
            get { return State == ConnState.Online; }
        }

        /// <summary>True while the subscription allows no changes.</summary>
        public static bool ReadOnly
        {
            get { return Subscription != null && Subscription.ReadOnly; }
        }

        /// <summary>
        /// Writes that the Cloud itself must be the one to accept are refused unless
        /// online and while the subscription is not read-only. The refusal names
        /// the cause.
        /// </summary>
        public static bool RequireOnline(IWin32Window owner)
        {
            // The message tells maintenance apart from a plain lost connection.
            if (!Online)
            {
                BigMsg.Info(owner, State == ConnState.Maintenance
                    ? CT.T("banner_maint") : CT.T("offline_refused"));
                return false;
            }
            if (ReadOnly)
            {
                BigMsg.Info(owner, CT.T("need_paid"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike RequireOnline, this ignores the connection, because sales can be queued while
        /// offline.
        /// </summary>
        public static bool RequireCanSell(IWin32Window owner)
        {
            if (ReadOnly)
            {
                BigMsg.Info(owner, CT.T("need_paid"));
                return false;
            }
            return true;
        }

        public static bool SellingOffline
        {
            // True in both Offline and Maintenance.
            get { return State != ConnState.Online; }
        }

        static void MarkUp()
        {
            LastOk = DateTime.Now;
            // Already online: nothing else to do.
            if (State == ConnState.Online) return;
            ConnState was = State;
            State = ConnState.Online;
            LastError = "";
            // The outage length counts from DownSince, the moment the till first left Online.
            Store.Log("cloud: connection is back (" + was.ToString() + " for "
                + ((int)(DateTime.Now - DownSince).TotalSeconds).ToString() + " s)"
                + (CloudOffline.Pending > 0 ? ", " + CloudOffline.Pending.ToString() + " queued command(s) to sync" : ""));
            // The probe timer is no longer needed once the service answers.
            System.Threading.Timer t = _probe;
            _probe = null;
            if (t != null) t.Dispose();
            RaiseState();
            // Runs on a pool thread so the call that proved the link is up returns at once.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                CloudOffline.Replay();   // queued sales and settings first
                CatchUp();               // then catch up on what another till wrote
                TillEventsDesk.Flush();
            });
        }

        static void MarkDown(ConnState s, string why)
        {
            // Logging and StateChanged happen only on a change of state. Repeated failures of the
            // same kind only refresh LastError.
            bool newState = State != s;
            if (State == ConnState.Online) DownSince = DateTime.Now;
            State = s;
            LastError = why ?? "";
            if (newState) Store.Log("cloud: " + s.ToString() + " (" + why + ")");
            // One timer polls every two seconds, starting two seconds from now, until MarkUp or
            // Stop disposes it.
            if (_probe == null)
                _probe = new System.Threading.Timer(delegate { Probe(); }, null, 2000, 2000);
            if (newState) RaiseState();
        }

        /// <summary>So the till notices the Cloud is back without waiting for a click.</summary>
        static void Probe()
        {
            try
            {
                // Health returning true brings the state up through MarkUp, which also disposes
                // this timer. Exceptions are only logged, so polling continues.
                if (Api == null) return;
                if (Api.Health()) MarkUp();
            }
            catch (Exception ex) { Store.Log("cloud probe: " + ex.Message); }
        }

        // ------------------------------------------------------------ catch-up

        /// <summary>
        /// Read anything a sibling till wrote while this one was away, in id order.
        /// If the log has been trimmed past us, the whole bundle is read again
        /// instead: the Cloud's answer is always the whole truth.
        /// </summary>
        static void CatchUp()
        {
            try
            {
                // Each missed message is posted separately, so they run on the window thread in
                // the order they were received.
                CloudChanges changes = Api.Changes(ChangeId);
                foreach (Dictionary<string, object> m in changes.Items)
                {
                    Post(delegate { ApplyMessage(m); });
                }
                // ChangeId only moves forward.
                if (changes.Head > ChangeId) ChangeId = changes.Head;
            }
            catch (CloudException ex)
            {
                // too_old means the change log no longer reaches back to ChangeId, so the whole
                // bundle is read again instead.
                if (ex.Code == "too_old")
                {
                    try { RefreshBundle(); }
                    catch (Exception e2) { Store.Log(e2); }
                }
                else Store.Log("cloud catch-up: " + ex.Message);
            }
            catch (Exception ex)
            {
                Store.Log("cloud catch-up: " + ex.Message);
            }
            // Always ends by waking the running feed or, if none exists, starting one.
            CloudSocket s = _socket;
            if (s != null) s.Kick(); else StartSocket();
        }

        // -------------------------------------------------------------- socket

        static CloudSocket _socket;
        static System.Threading.Timer _probe;

        static void StartSocket()
        {
            // Only one socket is started while _socket is set.
            if (_socket != null) return;
            // ChangeId is passed as a function, so the socket reads the current value each time it
            // needs it.
            _socket = new CloudSocket(Api, delegate { return ChangeId; },
                delegate(string text) { OnSocketText(text); },
                delegate(string why) { Store.Log(why); });
            _socket.Start();
        }

        /// <summary>True while the live feed has an open, upgraded connection.</summary>
        public static bool SocketConnected
        {
            // Reads the field once into a local, so a concurrent Stop cannot null it between the
            // check and the use.
            get { CloudSocket s = _socket; return s != null && s.Connected; }
        }

        /// <summary>Socket reader thread: queue a message for the main thread.</summary>
        static void OnSocketText(string text)
        {
            Dictionary<string, object> m = JsonText.ParseObject(text);
            // A message that parses to an empty object is dropped.
            if (m.Count == 0) return;
            Post(delegate { ApplyMessage(m); });
        }

        /// <summary>Run against the data under the window's thread, or directly.</summary>
        public static void Run(Action a)
        {
            Control c = Sync;
            // Invoke waits for the action to finish on the window thread. With no usable window,
            // or when the caller is already on its thread, the action runs right here under _lock.
            try { if (c != null && c.IsHandleCreated && !c.IsDisposed && c.InvokeRequired) { c.Invoke((Delegate)a); return; } }
            catch (Exception) { }
            lock (_lock) a();
        }

        /// <summary>Queue from a worker thread to run under the window's thread.</summary>
        public static void Post(Action a)
        {
            Control c = Sync;
            // BeginInvoke returns at once, and posted actions run in the order they were posted.
            // With no usable window, or when already on its thread, the action runs synchronously
            // here under _lock.
            try { if (c != null && c.IsHandleCreated && !c.IsDisposed && c.InvokeRequired) { c.BeginInvoke((Delegate)a); return; } }
            catch (Exception) { }
            lock (_lock) a();
        }

        public static void ApplyMessage(Dictionary<string, object> m)
        {
            string t = JsonText.Str(m, "t");
            long id = JsonText.Long(m, "id");
            // Raised before the type is examined, so an unknown or failing message still advances
            // ChangeId, and a lower id never moves it back.
            if (id > ChangeId) ChangeId = id;
            try
            {
                // Message types not listed below are ignored.
                switch (t)
                {
                    case "chg":
                        ApplyChange(m);
                        break;
                    case "sale":
                        ApplySaleFromOtherTill(m);
                        break;
                    case "shift":
                        ApplyShift(m);
                        break;
                    case "sub":
                        Subscription.Apply(m);
                        RaiseState();
                        // When the subscription allows writes again, the offline queue is nudged
                        // to send.
                        if (!Subscription.ReadOnly) CloudOffline.KickReplay();
                        break;
                    case "reload":
                        // LoadBundle makes a blocking call, so it runs on a pool thread, and a
                        // failure is only logged.
                        System.Threading.ThreadPool.QueueUserWorkItem(
                            delegate(object s) { try { LoadBundle(); } catch (Exception ex) { Store.Log(ex); } });
                        break;
                    case "announce":
                        Store.Log("cloud announce: " + JsonText.Str(m, "message_en"));
                        break;
                    case "call":
                    case "bill":
                    case "order":
                        OnlineOrdersPill.Notify(m);
                        break;
                }
            }
            catch (Exception ex) { Store.Log("cloud feed (" + t + "): " + ex.Message); }
        }

        static void ApplyChange(Dictionary<string, object> m)
        {
            // kind picks the kind of data, op the operation, ref the target id and item the new
            // row when one is sent.
            string kind = JsonText.Str(m, "kind");
            string op = JsonText.Str(m, "op");
            string reference = JsonText.Str(m, "ref");
            object item = JsonText.Get(m, "item");
            switch (kind)
            {
                case "product":
                    if (op == "del")
                    {
                        // A deletion lists its ids in ids, or gives a single id in ref.
                        List<object> ids = JsonText.Arr(m, "ids");
                        if (ids.Count == 0 && reference.Length > 0) ids.Add(reference);
                        foreach (object i in ids)
                        {
                            string pid = Convert.ToString(i);
                            Store.Products.RemoveAll(delegate(Product x) { return x.Id == pid; });
                            _snapshot.Remove(pid);
                            _versions.Remove(pid);
                        }
                    }
                    else if (item != null)
                    {
                        // A row that yields no product or no id changes nothing, though
                        // DataChanged is still raised.
                        Product incoming = CloudMap.ProductFromJson(item);
                        if (incoming != null && incoming.Id.Length > 0)
                        {
                            Product old = Store.FindById(incoming.Id);
                            ResolvePicture(incoming, item, old != null ? old.Image : null);
                            // An existing product object is updated in place and kept in
                            // Store.Products; a new one is appended.
                            if (old != null) CloudMap.ApplyFeedProduct(incoming, old, item);
                            else Store.Products.Add(incoming);
                            // The snapshot is taken from the object now in the list, so the feed's
                            // values are not later pushed back as local edits.
                            _snapshot[incoming.Id] = CloudMap.CopyProduct(old ?? incoming);
                            _versions[incoming.Id] = CloudMap.ProductVersion(item);
                            // Re-sorted by Order after every insert or update.
                            Store.Products.Sort(delegate(Product a, Product b) { return a.Order.CompareTo(b.Order); });
                        }
                    }
                    else
                    {
                        // An entry without the row: read the catalogue again.
                        System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state)
                        {
                            try { RefreshProducts(); } catch (Exception ex) { Store.Log(ex); }
                        });
                        // Returns before RaiseData, because RefreshProducts raises it itself when
                        // it finishes.
                        return;
                    }
                    RaiseData();
                    break;
                case "stock":
                {
                    Product p = Store.FindById(reference);
                    if (p != null && item != null)
                    {
                        // qty and par arrive as thousandths. Only the fields present in the item
                        // are applied.
                        if (JsonText.Has(item, "qty")) p.Stock = Money.FromThousandths(JsonText.Long(item, "qty"));
                        if (JsonText.Has(item, "par")) p.Par = Money.FromThousandths(JsonText.Long(item, "par"));
                    }
                    Product snap;
                    // The snapshot takes the same stock and par, so these values are not pushed
                    // back as local edits.
                    if (p != null && _snapshot.TryGetValue(p.Id, out snap)) { snap.Stock = p.Stock; snap.Par = p.Par; }
                    RaiseData();
                    break;
                }
                case "customer":
                    if (item != null)
                    {
                        Customer c = CloudMap.CustomerFromJson(item);
                        Customer old = Store.FindCustomer(c.Id);
                        // A customer flagged deleted that the till never had is not added.
                        if (old == null)
                        {
                            if (!JsonText.Bool(item, "deleted"))
                            {
                                Store.Customers.Add(c);
                                _customerIds.Add(c.Id);
                            }
                        }
                        else
                        {
                            // Only fields present in the item overwrite the existing customer. The
                            // deleted flag then removes it from both the list and the id set.
                            if (JsonText.Has(item, "name")) old.Name = c.Name;
                            if (JsonText.Has(item, "phone")) old.Phone = c.Phone;
                            if (JsonText.Has(item, "note")) old.Note = c.Note;
                            if (JsonText.Has(item, "tax_no")) old.TaxNo = c.TaxNo;
                            if (JsonText.Has(item, "wholesale")) old.Wholesale = c.Wholesale;
                            if (JsonText.Has(item, "balance")) old.Balance = c.Balance;
                            if (JsonText.Has(item, "last_activity")) old.LastActivity = c.LastActivity;
                            if (JsonText.Bool(item, "deleted"))
                            {
                                Store.Customers.Remove(old);
                                _customerIds.Remove(old.Id);
                            }
                        }
                    }
                    else if (op == "del")
                    {
                        // Without an item, a deletion removes the customer named by ref.
                        Store.Customers.RemoveAll(delegate(Customer x) { return x.Id == reference; });
                        _customerIds.Remove(reference);
                    }
                    RaiseData();
                    break;
                case "user":
                    if (item != null)
                    {
                        User u = CloudMap.UserFromJson(item);
                        int at = Store.Users.FindIndex(delegate(User x) { return x.Id == u.Id; });
                        // Never wipe the local salt/hash from a Cloud row read
                        // without a password (the account returns with no
                        // secret material): keep what this till already has.
                        if (at >= 0 && u.Hash.Length == 0)
                        {
                            u.Salt = Store.Users[at].Salt;
                            u.Hash = Store.Users[at].Hash;
                            u.PwAlgo = Store.Users[at].PwAlgo;
                            u.CardHash = Store.Users[at].CardHash;
                        }
                        // Replaces the entry in place when the id is known, and appends it
                        // otherwise.
                        if (at >= 0) Store.Users[at] = u; else Store.Users.Add(u);
                        // The signed-in user is repointed to the new object, so changes to it
                        // apply at once.
                        if (Session.Current != null && Session.Current.Id == u.Id) Session.Current = u;
                        // The full user list is then read again in the background.
                        System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state) { RefreshUsers(); });
                    }
                    RaiseData();
                    break;
                case "settings":
                {
                    CloudSettings cs = Store.Settings as CloudSettings;
                    Dictionary<string, object> kv = JsonText.Obj(item, "kv");
                    if (cs != null && kv != null)
                    {
                        Dictionary<string, string> map = new Dictionary<string, string>();
                        // Each value is turned into its text form before the settings are
                        // replaced. The no-print list is passed as null.
                        foreach (KeyValuePair<string, object> p in kv) map[p.Key] = JsonText.Str(kv, p.Key);
                        cs.ReplaceCloud(map, null);
                        L.Init();
                    }
                    RaiseData();
                    break;
                }
                case "category":
                {
                    // A no-print category changed somewhere: take the new list.
                    CloudSettings cs = Store.Settings as CloudSettings;
                    List<string> noPrint = new List<string>();
                    // Only entries flagged noprint contribute their key. The settings are passed
                    // as null, so only the list is replaced.
                    foreach (object o in JsonText.Arr(item, "list"))
                        if (JsonText.Bool(o, "noprint")) noPrint.Add(JsonText.Str(o, "key"));
                    if (cs != null) cs.ReplaceCloud(null, noPrint);
                    RaiseData();
                    break;
                }
                case "device":
                    // Only a logout aimed at this device clears the session and login and raises
                    // SessionLost.
                    if (op == "logout" && Identity != null && reference == Identity.Device)
                    {
                        if (Api != null) Api.Session = "";
                        Login = null;
                        EventHandler ve = SessionLost;
                        if (ve != null) ve(null, EventArgs.Empty);
                    }
                    break;
            }
        }

        /// <summary>
        /// Another till's sale ran stock down while this one was connected: take
        /// the server's numbers. A sale this till wrote itself is skipped, it has
        /// applied the result already.
        /// </summary>
        static void ApplySaleFromOtherTill(Dictionary<string, object> m)
        {
            // A sale from this device is skipped.
            if (Identity != null && JsonText.Str(m, "dev") == Identity.Device) return;
            ApplyStockDeltas(JsonText.Arr(m, "stock"));
            RaiseData();
        }

        public static void ApplyStockDeltas(List<object> stock)
        {
            // Stock is set to the absolute after value, not adjusted by a difference, so applying
            // the same row twice gives the same result. Unknown product ids are ignored.
            foreach (object row in stock)
            {
                Product p = Store.FindById(JsonText.Str(row, "pid"));
                if (p != null)
                {
                    p.Stock = Money.FromThousandths(JsonText.Long(row, "after"));
                    Product snap;
                    if (_snapshot.TryGetValue(p.Id, out snap)) snap.Stock = p.Stock;
                }
            }
        }

        public static void ApplyStockDeltas(List<CloudStockDelta> stock)
        {
            foreach (CloudStockDelta row in stock)
            {
                // Same rule as the JSON overload, for rows already parsed from a sale result.
                Product p = Store.FindById(row.Pid);
                if (p != null)
                {
                    p.Stock = row.After;
                    Product snap;
                    if (_snapshot.TryGetValue(p.Id, out snap)) snap.Stock = p.Stock;
                }
            }
        }

        static void ApplyShift(Dictionary<string, object> m)
        {
            // Shift messages for other devices are ignored.
            if (Identity == null || JsonText.Str(m, "dev") != Identity.Device) return;
            string op = JsonText.Str(m, "op");
            // For an op that is neither close nor open the shift stays as it is, but StateChanged
            // is still raised.
            if (op == "close") Shift = null;
            else if (op == "open")
            {
                // Opened here: keep the Cloud's own row.
                CloudShift sh = CloudShift.Parse(JsonText.Get(m, "shift"));
                if (sh != null) Shift = sh;
            }
            RaiseState();
        }

        static void RaiseState() { Post(delegate { EventHandler h = StateChanged; if (h != null) h(null, EventArgs.Empty); }); }
        /// <summary>
        /// Every data change also schedules a save of the offline cache.
        /// </summary>
        static void RaiseData() { Post(delegate { EventHandler h = DataChanged; if (h != null) h(null, EventArgs.Empty); }); CloudOffline.SaveCacheSoon(); }

        /// <summary>Read the Cloud's user list into the till (names and roles, not secrets).</summary>
        public static void RefreshUsers()
        {
            try
            {
                // Offline it returns quietly, and any failure is only logged.
                if (!Online) return;
                object raw = Call(delegate { return Api.Get("/v1/till/users"); });
                List<User> list = new List<User>();
                foreach (object row in JsonText.Arr(raw, "users"))
                {
                    User u = CloudMap.UserFromJson(row);
                    // Rows that yield no user or no id are skipped.
                    if (u != null && u.Id.Length > 0) list.Add(u);
                }
                // The list is built on the calling thread and swapped in on the window thread,
                // where the signed-in user is repointed as well.
                Post(delegate
                {
                    Store.Users = list;
                    if (Session.Current != null)
                    {
                        User c = Store.FindUser(Session.Current.Id);
                        if (c != null) Session.Current = c;
                    }
                });
                CloudOffline.SaveCacheSoon();
            }
            catch (Exception ex) { Store.Log("cloud users: " + ex.Message); }
        }

        public static void RaiseSessionChanged()
        {
            // Handlers run on the calling thread, unlike the events raised through Post.
            EventHandler h = SessionChanged;
            if (h != null) h(null, EventArgs.Empty);
        }

        // ------------------------------------------------------------- sign-in

        /// <summary>
        /// Sign a user in at the Cloud; when it cannot be reached, against the
        /// accounts cached on this till.
        /// </summary>
        public static User SignIn(User u, string password, string card)
        {
            // Without a connection only the accounts cached on this till are checked.
            if (!Online) return OfflineSignIn(u, password, card);
            CloudLogin login;
            try
            {
                // A null user sends an empty id, so the sign-in rests on the password or card
                // alone.
                login = Call(delegate { return Api.Login(u != null ? u.Id : "", password ?? "", card ?? ""); });
            }
            catch (CloudException ex)
            {
                // Network and server failures fall back to the cached accounts. A real refusal,
                // such as a wrong password, reaches the caller.
                if (ex.Network || ex.ServerSide) return OfflineSignIn(u, password, card);
                throw;
            }
            Login = login;
            // The user comes from the argument, or failing that from the local list. If neither
            // has it, a new entry is made from the login, with owner and manager mapped to admin
            // and any other role to cashier.
            User user = u ?? Store.FindUser(login.UserId);
            if (user == null)
            {
                user = new User();
                user.Id = login.UserId;
                user.Name = login.Name;
                user.Role = login.Role == "owner" || login.Role == "manager" ? "admin" : "cashier";
                user.Perms = login.Perms;
                Store.Users.Add(user);
            }
            // The shift is read only when the login names one different from the current shift. A
            // failure is logged and the sign-in still succeeds, and a closed shift becomes null.
            if (login.Shift.Length > 0 && (Shift == null || Shift.Id != login.Shift))
            {
                try
                {
                    Shift = Call(delegate { return Api.ShiftGet(login.Shift); });
                    if (Shift != null && Shift.IsClosed) Shift = null;
                }
                catch (Exception ex) { Store.Log(ex); }
            }
            return user;
        }

        static User OfflineSignIn(User u, string password, string card)
        {
            // Any result other than a user becomes a 401 bad_login error built from the two texts
            // for bad_login_cached.
            User user = CloudOffline.VerifyLocal(u, password, card);
            if (user == null)
                throw new CloudException(401, "bad_login", L.Get("bad_login_cached", true),
                    L.Get("bad_login_cached", false), null);
            Store.Log("cloud: " + user.Name + " signed in from the cached accounts (offline)");
            return user;
        }

        public static void SignOut()
        {
            try
            {
                // The remote logout is tried only with a live session while online. Failures are
                // logged, and Login is cleared in every case.
                if (Api != null && Api.Session.Length > 0 && Online)
                    Call(delegate { Api.Logout(); });
            }
            catch (Exception ex) { Store.Log("cloud logout: " + ex.Message); }
            Login = null;
        }

        // --------------------------------------------------------------- sales

        public static CloudSaleResult Sell(Sale s)
        {
            return Sell(s, null);
        }

        /// <summary>
        /// Send a sale to the Cloud and take its receipt number, time and stock
        /// back; without a connection the sale is queued instead.
        /// </summary>
        public static CloudSaleResult Sell(Sale s, string saleKey)
        {
            // The read-only check comes before queueing, so a read-only till cannot even queue a
            // sale.
            if (ReadOnly)
                throw new CloudException(409, "readonly", CT.T("need_paid"), CT.T("need_paid"), null);
            if (CloudOffline.MustQueue) return CloudOffline.QueueSale(s, null, saleKey);
            CloudSaleResult r;
            try
            {
                // With a saleKey the body is built here and posted with that key. If the service
                // already stored it, r.Replay is set and logged below.
                if (string.IsNullOrEmpty(saleKey))
                    r = Call(delegate { return Api.Sell(s, Shift != null ? Shift.Id : ""); });
                else
                    r = Call(delegate
                    {
                        string body = JsonText.Write(CloudMap.SaleRequest(s, Shift != null ? Shift.Id : "", Host.Clock.NowOffset));
                        return CloudSaleResult.Parse(Api.CallWithKey("POST", "/v1/sales", body, saleKey, null));
                    });
            }
            catch (CloudException ex)
            {
                // The request last sent is handed to the queue together with the sale.
                if (ex.Network || ex.ServerSide) return CloudOffline.QueueSale(s, Api.LastRequest, saleKey);
                throw;
            }
            // The receipt's number, time, cashier and stamp replace the till's own; the kind only
            // if one was given. Without a receipt, only the number is taken, from r.No.
            if (r.Receipt != null)
            {
                s.ReceiptNo = r.Receipt.ReceiptNo;
                s.Time = r.Receipt.Time;
                s.Cashier = r.Receipt.Cashier;
                s.Stamp = r.Receipt.Stamp;
                if (r.Receipt.Kind.Length > 0) s.Kind = r.Receipt.Kind;
            }
            else s.ReceiptNo = (int)r.No;
            if (r.HasCreditAfter) s.CreditBalance = r.CreditAfter;
            if (r.Receipt != null && r.Receipt.HasPoints)
            {
                s.PointsEarned = r.Receipt.PointsEarned;
                s.PointsRedeemed = r.Receipt.PointsRedeemed;
                s.PointsPaid = r.Receipt.PointsPaid;
                s.PointsBalance = r.Receipt.PointsBalance;
                // The customer's points become the balance reported after this sale.
                Customer holder = Store.FindCustomer(s.CustomerId);
                if (holder != null) holder.Points = s.PointsBalance;
            }
            ApplyStockDeltas(r.Stock);
            // A credit sale sets the customer's balance to the server's figure after the sale.
            if (s.Tender == "CREDIT" && s.CustomerId.Length > 0)
            {
                Customer c = Store.FindCustomer(s.CustomerId);
                if (c != null && r.HasCreditAfter) c.Balance = r.CreditAfter;
            }
            // ChangeId only moves forward.
            if (r.ChangeId > ChangeId) ChangeId = r.ChangeId;
            if (r.Replay)
                Store.Log("cloud: sale #" + r.No.ToString() + " was already stored (the first answer was lost)");
            return r;
        }

        public static CloudSaleResult VoidSale(Sale original)
        {
            if (ReadOnly)
                throw new CloudException(409, "readonly", CT.T("need_paid"), CT.T("need_paid"), null);
            // A sale that never left the queue is cancelled there. The result is built locally
            // with the total negated, for example 12.50 becomes -12.50, and nothing is sent.
            if (CloudOffline.CancelUnsynced(original))
            {
                CloudSaleResult cancelled = new CloudSaleResult();
                cancelled.Kind = "VOID";
                cancelled.Total = -original.Total;
                return cancelled;
            }
            CloudOffline.Resolve(original);
            // After Resolve, a sale with no receipt number counts as still queued only if it has a
            // provisional id the queue can still find.
            bool stillQueued = original.ReceiptNo <= 0 && !Fmt.IsBlank(original.Provisional)
                && CloudOffline.Queue != null && CloudOffline.Queue.FindByProvisional(original.Provisional) != null;
            // A sale with neither a number nor a queued entry cannot be voided.
            if (original.ReceiptNo <= 0 && !stillQueued)
                throw new InvalidOperationException(CT.T("offline_unknown_receipt", original.Provisional));
            // The void is queued while offline or while its sale is still queued.
            if (CloudOffline.MustQueue || stillQueued) return CloudOffline.QueueVoid(original, null);
            CloudSaleResult r;
            try
            {
                // Sent with an empty second argument.
                r = Call(delegate { return Api.Void(original.ReceiptNo, ""); });
            }
            catch (CloudException ex)
            {
                if (ex.Network || ex.ServerSide) return CloudOffline.QueueVoid(original, Api.LastRequest);
                throw;
            }
            ApplyStockDeltas(r.Stock);
            if (original.Tender == "CREDIT" && original.CustomerId.Length > 0 && r.HasCreditAfter)
            {
                Customer c = Store.FindCustomer(original.CustomerId);
                if (c != null) c.Balance = r.CreditAfter;
            }
            if (r.ChangeId > ChangeId) ChangeId = r.ChangeId;
            return r;
        }

        public static Sale ReturnSale(Sale original, List<SaleLine> returned, string tender)
        {
            return ReturnSale(original, returned, tender, null);
        }

        public static Sale ReturnSale(Sale original, List<SaleLine> returned, string tender, List<SalePayment> pay)
        {
            if (ReadOnly)
                throw new CloudException(409, "readonly", CT.T("need_paid"), CT.T("need_paid"), null);
            CloudOffline.Resolve(original);
            // A return against a sale without a receipt number is always queued.
            if (CloudOffline.MustQueue || original.ReceiptNo <= 0)
                return CloudOffline.QueueReturn(original, returned, tender, null, pay);
            CloudSaleResult r;
            try
            {
                // With payments given, the request is built here, the payments are added by
                // WithPay, and the result is posted to /v1/sales.
                if (pay == null || pay.Count == 0)
                    r = Call(delegate { return Api.Return(original.ReceiptNo, returned, tender, Shift != null ? Shift.Id : ""); });
                else
                    r = Call(delegate
                    {
                        object request = CloudMap.ReturnRequest(original.ReceiptNo, returned, tender,
                            Shift != null ? Shift.Id : "", Host.Clock.NowOffset);
                        return CloudSaleResult.Parse(Api.Post("/v1/sales", CloudMap.WithPay(request, pay)));
                    });
            }
            catch (CloudException ex)
            {
                if (ex.Network || ex.ServerSide)
                    return CloudOffline.QueueReturn(original, returned, tender, Api.LastRequest, pay);
                throw;
            }
            ApplyStockDeltas(r.Stock);
            if (tender == "CREDIT" && original.CustomerId.Length > 0 && r.HasCreditAfter)
            {
                Customer c = Store.FindCustomer(original.CustomerId);
                if (c != null) c.Balance = r.CreditAfter;
            }
            if (r.ChangeId > ChangeId) ChangeId = r.ChangeId;
            // Empty receipt fields are filled in. For example, no receipt and r.No 57 gives a new
            // sale numbered 57, of kind RETURN, referring to the original receipt, with the
            // session's cashier name.
            Sale receipt = r.Receipt ?? new Sale();
            if (receipt.ReceiptNo == 0) receipt.ReceiptNo = (int)r.No;
            if (receipt.Kind.Length == 0) receipt.Kind = "RETURN";
            if (receipt.RefNo == 0) receipt.RefNo = original.ReceiptNo;
            if (receipt.Cashier.Length == 0) receipt.Cashier = Session.Name;
            return receipt;
        }

        /// <summary>
        /// Receipts in a period: the Cloud's, plus this till's own that have no
        /// number yet. Offline only the till's own are shown.
        /// </summary>
        public static List<Sale> Sales(DateTime from, DateTime to)
        {
            // Offline only this till's own receipts are listed.
            if (!Online) return CloudOffline.LocalReceipts(from, to);
            List<Sale> all = new List<Sale>();
            string next = null;
            try
            {
                // At most 10 pages of 200 are read, so at most 2000 receipts come from the
                // service.
                for (int page = 0; page < 10; page++)
                {
                    // The cursor is copied into a local for the call, since next changes after it.
                    string cursor = next;
                    CloudSales chunk = Call(delegate { return Api.Sales(from, to, cursor, 200); });
                    all.AddRange(chunk.Items);
                    if (string.IsNullOrEmpty(chunk.Next)) break;
                    next = chunk.Next;
                }
            }
            catch (CloudException ex)
            {
                // A network or server failure part-way through falls back to the local receipts
                // alone.
                if (ex.Network || ex.ServerSide) return CloudOffline.LocalReceipts(from, to);
                throw;
            }
            // Only local receipts without a number are added, so numbered ones are not listed
            // twice. The whole list is then sorted by time.
            foreach (Sale local in CloudOffline.LocalReceipts(from, to))
                if (local.ReceiptNo <= 0) all.Add(local);
            all.Sort(delegate(Sale a, Sale b) { return a.Time.CompareTo(b.Time); });
            return all;
        }

        // ----------------------------------------------------------- customers

        public static Customer CreateCustomer(string name, string phone)
        {
            // Queued while offline; a network or server failure during the call also falls back to
            // the queue.
            if (CloudOffline.MustQueue) return CloudOffline.QueueCustomer(name, phone);
            Customer created;
            try
            {
                created = Call(delegate { return Api.CustomerCreate(name, phone, "", "", false); });
            }
            catch (CloudException ex)
            {
                if (ex.Network || ex.ServerSide) return CloudOffline.QueueCustomer(name, phone);
                throw;
            }
            // If a customer with the new id is already known, for example added by a feed message,
            // that object is refreshed and returned instead of adding a second one.
            Customer known = Store.FindCustomer(created.Id);
            if (known == null)
            {
                Store.Customers.Add(created);
                _customerIds.Add(created.Id);
                return created;
            }
            known.Name = created.Name;
            known.Phone = created.Phone;
            known.Note = created.Note;
            known.Balance = created.Balance;
            known.Points = created.Points;
            return known;
        }

        public static List<PointsEntry> PointsHistory(string cid)
        {
            // Refused while offline.
            if (!Online) throw CloudOffline.Refuse("offline_refused_reports");
            object raw = Call(delegate { return Api.Get("/v1/customers/" + Uri.EscapeDataString(cid) + "/points"); });
            List<PointsEntry> entries = new List<PointsEntry>();
            foreach (object row in JsonText.Arr(raw, "entries"))
                entries.Add(Loyalty.FromJson(row, cid));
            Customer c = Store.FindCustomer(cid);
            // The balance is updated only when the answer has a points field.
            if (c != null && JsonText.Has(raw, "points")) c.Points = JsonText.Long(raw, "points");
            return entries;
        }

        public static PointsEntry AdjustPoints(Customer c, long points, string reason)
        {
            // Refused while offline. The customer's balance becomes the one in the answer, and the
            // entry is built from its entry field.
            if (!Online) throw CloudOffline.Refuse("offline_refused_edit");
            object raw = Call(delegate
            {
                return Api.Post("/v1/customers/" + Uri.EscapeDataString(c.Id) + "/points",
                    JsonText.Obj().Set("points", points).Set("reason", reason ?? ""));
            });
            c.Points = JsonText.Long(raw, "points");
            return Loyalty.FromJson(JsonText.Get(raw, "entry"), c.Id);
        }

        public static List<Loyalty.Member> PointsMembers()
        {
            // Refused while offline. Each row's fields are copied into a Member one by one.
            if (!Online) throw CloudOffline.Refuse("offline_refused_reports");
            object raw = Call(delegate { return Api.Get("/v1/reports/loyalty"); });
            List<Loyalty.Member> members = new List<Loyalty.Member>();
            foreach (object row in JsonText.Arr(raw, "members"))
            {
                Loyalty.Member member = new Loyalty.Member();
                member.Id = JsonText.Str(row, "cid");
                member.Name = JsonText.Str(row, "name");
                member.Phone = JsonText.Str(row, "phone");
                member.Balance = JsonText.Long(row, "points");
                member.Earned = JsonText.Long(row, "earned");
                member.Redeemed = JsonText.Long(row, "redeemed");
                member.Expired = JsonText.Long(row, "expired");
                members.Add(member);
            }
            return members;
        }

        /// <summary>Create at the Cloud every customer it has not numbered yet.</summary>
        public static void PushCustomers()
        {
            // Refused while offline. The loop walks a copy of the list because each customer's id
            // is replaced as it is created.
            if (!Online) throw CloudOffline.Refuse("offline_refused_edit");
            foreach (Customer c in new List<Customer>(Store.Customers))
            {
                // Customers already numbered are skipped. The first failure throws out of the
                // loop, and those created before it stay recorded.
                if (_customerIds.Contains(c.Id)) continue;
                Customer created = Call(delegate { return Api.CustomerCreate(c.Name, c.Phone, c.Note, c.TaxNo, c.Wholesale); });
                c.Id = created.Id;
                c.Balance = created.Balance;
                _customerIds.Add(c.Id);
            }
        }

        public static decimal RecordPayment(Customer c, decimal amount, string note)
        {
            // Refused while offline.
            if (!Online) throw CloudOffline.Refuse("offline_refused_payment");
            decimal balance = Call(delegate { return Api.Payment(c.Id, amount, note); });
            c.Balance = balance;
            c.LastActivity = DateTime.Now;
            Customer same = Store.FindCustomer(c.Id);
            // When the passed customer is a different object from the one in Store.Customers, both
            // take the new balance.
            if (same != null && !ReferenceEquals(same, c)) same.Balance = balance;
            // The payment is also added to the open shift's credit payments.
            if (Shift != null) Shift.CreditPayments += amount;
            return balance;
        }

        public static List<CreditEntry> Statement(string cid)
        {
            // Refused while offline. The stored customer takes the statement's balance.
            if (!Online) throw CloudOffline.Refuse("offline_refused_reports");
            CloudStatement st = Call(delegate { return Api.Statement(cid); });
            Customer c = Store.FindCustomer(cid);
            if (c != null) c.Balance = st.Balance;
            return st.Entries;
        }

        // ------------------------------------------------------------ products

        /// <summary>Mark a product whose picture was changed at this till, for the next push.</summary>
        public static void NotePicture(string pid)
        {
            // Ignored outside cloud mode and for an empty id.
            if (!Store.CloudMode || string.IsNullOrEmpty(pid)) return;
            lock (_lock) _pictures[pid] = true;
        }

        static string PictureType(string file)
        {
            // The content type comes from the file extension alone; anything unknown is sent as
            // application/octet-stream.
            string ext = (Path.GetExtension(file) ?? "").ToLowerInvariant();
            if (ext == ".png") return "image/png";
            if (ext == ".jpg" || ext == ".jpeg") return "image/jpeg";
            if (ext == ".webp") return "image/webp";
            return "application/octet-stream";
        }

        /// <summary>
        /// Upload the pictures changed at this till, or delete them at the Cloud
        /// when the product has none any more.
        /// </summary>
        static void PushPictures(List<Product> now)
        {
            List<string> pending;
            // The ids are copied under the lock, so the calls below run without holding it.
            lock (_lock) pending = new List<string>(_pictures.Keys);
            foreach (string pid in pending)
            {
                Product p = null;
                foreach (Product x in now)
                {
                    if (x.Id == pid) { p = x; break; }
                }
                // Products that no longer exist, or that the service has never created, are
                // dropped from the pending set.
                if (p == null || !_snapshot.ContainsKey(pid))
                {
                    lock (_lock) _pictures.Remove(pid);
                    continue;
                }
                Dictionary<string, object> answer;
                try
                {
                    // A blank image deletes the picture at the service.
                    if (Fmt.IsBlank(p.Image))
                        answer = Call(delegate { return (Dictionary<string, object>)Api.ProductPictureDelete(pid); });
                    else
                    {
                        string file = Path.Combine(Path.Combine(Store.DataDir, "images"), p.Image);
                        // A missing local file is dropped rather than retried.
                        if (!File.Exists(file))
                        {
                            lock (_lock) _pictures.Remove(pid);
                            continue;
                        }
                        byte[] bytes = File.ReadAllBytes(file);
                        answer = Call(delegate { return (Dictionary<string, object>)Api.ProductPicture(pid, bytes, PictureType(file)); });
                    }
                }
                catch (CloudException ex)
                {
                    // A real refusal drops the id; a network or server failure keeps it for the
                    // next push. The exception is rethrown either way.
                    if (!ex.Network && !ex.ServerSide)
                        lock (_lock) _pictures.Remove(pid);
                    throw;
                }
                lock (_lock) _pictures.Remove(pid);
                if (answer != null)
                {
                    // The version, the product's picture and its snapshot image are all taken from
                    // the service's answer.
                    _versions[pid] = CloudMap.ProductVersion(answer);
                    ResolvePicture(p, answer, p.Image);
                    Product snap;
                    if (_snapshot.TryGetValue(pid, out snap)) snap.Image = p.Image;
                }
            }
        }

        /// <summary>
        /// Send the till's catalogue to the Cloud: new products are created, changed
        /// ones patched against the version last seen, and products no longer here
        /// are deleted; changed pictures follow.
        /// </summary>
        public static void PushProducts()
        {
            if (!Online) throw CloudOffline.Refuse("offline_refused_edit");
            // Works on a copy of the list. The order is creates and patches, then deletes, then
            // pictures.
            List<Product> now = new List<Product>(Store.Products);
            Dictionary<string, bool> seen = new Dictionary<string, bool>();
            foreach (Product p in now)
            {
                // A product without an id is given a new local one before it is sent.
                if (p.Id.Length == 0) p.Id = Ids.New();
                seen[p.Id] = true;
                Product snap;
                // A product with no snapshot is new: it is created with version 0, stock included.
                if (!_snapshot.TryGetValue(p.Id, out snap))
                {
                    Dictionary<string, object> created = Call(delegate
                    {
                        return (Dictionary<string, object>)Api.ProductCreate(ProductJsonForPush(p, 0, true));
                    });
                    Product back = CloudMap.ProductFromJson(created);
                    // When the service assigns a different id, a pending picture change moves to
                    // the new id and the product takes that id.
                    if (back != null && back.Id.Length > 0 && back.Id != p.Id)
                    {
                        lock (_lock)
                            if (_pictures.Remove(p.Id)) _pictures[back.Id] = true;
                        p.Id = back.Id;
                        seen[p.Id] = true;
                    }
                    if (back != null)
                    {
                        ResolvePicture(back, created, p.Image);
                        // The service's copy overwrites the local product, and a fresh snapshot is
                        // taken from the result.
                        CloudMap.CopyInto(back, p);
                    }
                    _snapshot[p.Id] = CloudMap.CopyProduct(p);
                    _versions[p.Id] = CloudMap.ProductVersion(created);
                }
                else if (CloudMap.ProductDiffers(p, snap))
                {
                    // An id missing from the version map patches against version 0.
                    long version;
                    _versions.TryGetValue(p.Id, out version);
                    // Stock goes into the patch only if it differs from the snapshot and was
                    // marked as edited here. Taking the mark clears it.
                    bool withStock = p.Stock != snap.Stock && TakeStockEdit(p.Id);
                    JsonObj patch = ProductPatchForPush(p, snap, version, withStock);
                    Dictionary<string, object> updated;
                    try
                    {
                        updated = Call(delegate { return (Dictionary<string, object>)Api.ProductUpdate(p.Id, patch); });
                    }
                    catch (CloudException ex)
                    {
                        // On a stale refusal, the current row sent with the error is checked
                        // against the patch.
                        object current = ex.Code == "stale" ? JsonText.Get(ex.Detail, "current") : null;
                        if (current == null || CloudMap.PatchConflicts(patch, snap, current))
                        {
                            // A real conflict puts the stock mark back and rethrows.
                            if (withStock) NoteStockEdit(p.Id);
                            throw;
                        }
                        // Otherwise the same patch is sent once more against the current version.
                        // For example, with local version 7, if another till changed only the
                        // price and this one only the name, the name is sent again with the
                        // current version.
                        patch.Set("v", CloudMap.ProductVersion(current));
                        updated = Call(delegate { return (Dictionary<string, object>)Api.ProductUpdate(p.Id, patch); });
                    }
                    Product back = CloudMap.ProductFromJson(updated);
                    if (back != null)
                    {
                        ResolvePicture(back, updated, p.Image);
                        CloudMap.CopyInto(back, p);
                    }
                    _snapshot[p.Id] = CloudMap.CopyProduct(p);
                    _versions[p.Id] = CloudMap.ProductVersion(updated);
                }
            }
            // Every snapshot id no longer in the live list is deleted at the service. The first
            // failure throws and stops the loop.
            foreach (string id in new List<string>(_snapshot.Keys))
            {
                if (seen.ContainsKey(id)) continue;
                Call(delegate { Api.ProductDelete(id); });
                _snapshot.Remove(id);
                _versions.Remove(id);
            }
            PushPictures(now);
        }

        public static void NoteStockEdit(string pid)
        {
            // Ignored outside cloud mode and for an empty id.
            if (!Store.CloudMode || string.IsNullOrEmpty(pid)) return;
            lock (_stockEdits) _stockEdits.Add(pid);
        }

        static bool TakeStockEdit(string pid)
        {
            // Returns whether the id was marked, and clears the mark.
            lock (_stockEdits) return _stockEdits.Remove(pid);
        }

        public static void AdoptBarcode(Product p, string code, long version)
        {
            // The barcode goes into both the product and its snapshot, so it is not pushed back as
            // a local edit. A version of zero or less is not recorded.
            lock (_lock)
            {
                p.Barcode = code;
                Product snap;
                if (_snapshot.TryGetValue(p.Id, out snap)) snap.Barcode = code;
                if (version > 0) _versions[p.Id] = version;
            }
        }

        public static void PushSettings(Dictionary<string, object> changed)
        {
            // An empty change set does nothing, even while offline.
            if (changed.Count == 0) return;
            if (!Online) throw CloudOffline.Refuse("offline_refused_settings");
            Call(delegate { return Api.SettingsPatch(changed); });
        }

        // -------------------------------------------------------- subscription

        /// <summary>A feature switch is on only when it is set here and the plan includes it.</summary>
        public static bool Feature(string key)
        {
            // These three switches are always off. Any other is on only if it is set locally and
            // the subscription has the matching plan key.
            if (key == "feat_tables" || key == "feat_payables" || key == "auto_backup") return false;
            if (Store.Settings == null || !Store.Settings.GetBool(key, false)) return false;
            return Subscription.Has(CloudPlans.KeyOfSwitch(key));
        }

        public static bool Allows(string cap)
        {
            // Capabilities that CloudPlans marks as never available are refused before the plan is
            // asked.
            if (CloudPlans.NeverInCloud(cap)) return false;
            return Subscription.Has(CloudPlans.KeyOfCapability(cap));
        }

        /// <summary>The text to show the user for a refused Cloud call.</summary>
        public static string Explain(CloudException ex)
        {
            if (ex == null) return "";
            switch (ex.Code)
            {
                case "plan_required":
                    // The feature and the plan's name in the current language fill the message.
                    return CT.T("plan_needs", ex.DetailStr("feature"),
                        CloudPlans.PlanName(ex.DetailStr("plan"), L.IsArabic));
                case "plan_limit":
                    // Only a limit on tills gets its own message; any other plan_limit falls
                    // through to the service's text.
                    if (ex.DetailStr("limit") == "tills")
                        return CT.T("pair_till_limit", CloudPlans.PlanName(ex.DetailStr("plan"), L.IsArabic),
                            ex.DetailLong("max"), ex.DetailLong("active"));
                    break;
                case "till_limit":
                    return CT.T("till_limit_login", CloudPlans.PlanName(ex.DetailStr("plan"), L.IsArabic),
                        ex.DetailLong("limit"));
                case "readonly":
                    return CT.T("need_paid");
                case "network":
                case "timeout":
                    return CT.T("offline_refused");
                default:
                    return ex.Text;
            }
            return ex.Text;
        }

        /// <summary>Open a page of the Cloud's web app in the browser.</summary>
        public static void OpenWeb(IWin32Window owner, string page)
        {
            // Offline only the billing page can be opened.
            if (!Online && page != "billing")
            {
                if (owner != null) BigMsg.Info(owner, CT.T("offline_refused_web"));
                return;
            }
            string url = AppUrl + "/" + (page ?? "").TrimStart('/');
            // Process.Start opens the address with the system's default handler. If that fails,
            // the address is shown so it can be opened by hand.
            try { System.Diagnostics.Process.Start(url); }
            catch (Exception ex)
            {
                Store.Log(ex);
                if (owner != null) BigMsg.Info(owner, url);
            }
        }

    }
}
