/*
 * Keeps the shop's own state for catalog update suggestions in text files under the
 * catalog-updates folder, turns store products into the engine's Mine records, and passes them to
 * CatalogUpdates.Compute, For and Resolve. Compute pairs every product's Mine with an Index cached
 * per pack and with Options that carry the ignored keys and a picture-sha cache kept per pack
 * version. The seen, dismissed, pictures and applied files are only ever appended to, and each
 * reader rebuilds its set or dictionary from the whole file on every call. Apply computes the
 * suggestions again, resolves the ticked fields, holds back names and barcodes another product
 * already owns, writes the changes into the products, saves once and appends one audit line per
 * changed field.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// The shop's side of catalog updates: which offers were already seen, which changes were ignored,
    /// which pictures came from the catalog, and a record of every applied change. The files live in the
    /// catalog-updates folder under Store.DataDir.
    /// </summary>
    public static class CatalogUpdateDesk
    {
        /// <summary>
        /// Held around every append to the four files and around the cached _index, _indexFor and
        /// _last; the readers open the files without it.
        /// </summary>
        static readonly object _lock = new object();
        /// <summary>
        /// Built from Store.DataDir on every access, so if DataDir changes, all four files move
        /// with it.
        /// </summary>
        public static string Dir { get { return Path.Combine(Store.DataDir, "catalog-updates"); } }
        static string DismissedPath { get { return Path.Combine(Dir, "dismissed.tsv"); } }
        static string PicturesPath { get { return Path.Combine(Dir, "pictures.tsv"); } }
        static string SeenPath { get { return Path.Combine(Dir, "seen.txt"); } }
        static string AppliedPath { get { return Path.Combine(Dir, "applied.tsv"); } }

        /// <summary>
        /// Needs both catalog sharing and a loaded index; when false, Compute returns an empty list
        /// and For returns null.
        /// </summary>
        public static bool Available
        {
            get { return CatalogAccess.Sharing && CatalogIndex.Loaded; }
        }

        /// <summary>
        /// Records a picture taken from the catalog: the stored file's sha as it is now and the original's.
        /// One line per upload; the newest per product wins.
        /// </summary>
        public static void NotePicture(string productId, string file, byte[] source)
        {
            // Any failure is logged and swallowed; without a record, MineOf will not treat the
            // picture as coming from the catalog.
            try
            {
                string path = Path.Combine(Path.Combine(Store.DataDir, "images"), file);
                // Hashes the stored file as it is at this moment; if the file is missing the sha
                // stays empty, and MineOf then never matches the record because it needs a
                // non-empty FileSha.
                string fileSha = File.Exists(path) ? Sha(File.ReadAllBytes(path)) : "";
                // Both hashes are taken before the lock, so the lock covers only the append.
                lock (_lock)
                {
                    Directory.CreateDirectory(Dir);
                    // Columns are product id, file, stored file sha, source sha and time; Pictures
                    // reads back the first four in this order.
                    File.AppendAllText(PicturesPath,
                        Tsv.Clean(productId) + "\t" + Tsv.Clean(file) + "\t" + fileSha + "\t" + Sha(source)
                            + "\t" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv) + "\r\n",
                        new UTF8Encoding(false));
                }
            }
            catch (Exception ex) { Store.Log("catalog updates: picture record: " + ex.Message); }
        }

        public sealed class PictureRecord
        {
            public string ProductId = "";
            public string File = "";
            public string FileSha = "";
            public string SourceSha = "";
        }

        /// <summary>The last upload per product: file name, the file's sha when it was sent, and the original's.</summary>
        public static Dictionary<string, PictureRecord> Pictures()
        {
            // Read in file order, so a later line for the same product id replaces an earlier one.
            // Lines with fewer than four fields or an empty id are skipped, and a failed read is
            // logged and gives an empty dictionary.
            var dict = new Dictionary<string, PictureRecord>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(PicturesPath)) return dict;
                foreach (string line in File.ReadAllLines(PicturesPath, Encoding.UTF8))
                {
                    string[] f = line.Split('\t');
                    if (f.Length >= 4 && f[0].Length > 0)
                        dict[f[0]] = new PictureRecord { ProductId = f[0], File = f[1], FileSha = f[2], SourceSha = f[3] };
                }
            }
            catch (Exception ex) { Store.Log(ex); }
            return dict;
        }

        /// <summary>Lower-hex sha256 of the bytes, or empty for none.</summary>
        public static string Sha(byte[] b)
        {
            // Null input gives an empty string, which no real hash equals; any other input gives
            // 32 hash bytes written as 64 lowercase hex characters.
            if (b == null) return "";
            using (System.Security.Cryptography.SHA256 s = System.Security.Cryptography.SHA256.Create())
            {
                byte[] h = s.ComputeHash(b);
                var sb = new StringBuilder(64);
                foreach (byte x in h) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>The keys of every change that was ignored.</summary>
        public static HashSet<string> Dismissed()
        {
            // Lines are a key, a tab and a time; only the text before the first tab is kept, and a
            // line with no tab is trimmed and kept whole.
            var set = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                if (File.Exists(DismissedPath))
                    foreach (string line in File.ReadAllLines(DismissedPath, Encoding.UTF8))
                    {
                        int t = line.IndexOf('\t');
                        string id = t < 0 ? line.Trim() : line.Substring(0, t);
                        if (id.Length > 0) set.Add(id);
                    }
            }
            catch (Exception ex) { Store.Log(ex); }
            return set;
        }

        /// <summary>Every product, projected down to what the engine reads.</summary>
        public static List<CatalogUpdates.Mine> Mine()
        {
            // Picture records and the variant index are built once for the whole list, not once
            // per product.
            Dictionary<string, PictureRecord> pics = Pictures();
            var list = new List<CatalogUpdates.Mine>();
            var vx = new VariantIndex(Store.Products);
            foreach (Product p in Store.Products) list.Add(MineOf(p, pics, vx));
            return list;
        }

        /// <summary>
        /// One product projected down to what the engine reads. PictureFromCatalog holds only when the slot still
        /// carries what was recorded for it — file name and sha both.
        /// </summary>
        public static CatalogUpdates.Mine MineOf(Product p, Dictionary<string, PictureRecord> pics)
        {
            // Passes no VariantIndex, so the variant check falls back to Store.HasVariants for
            // this single product.
            return MineOf(p, pics, null);
        }

        static CatalogUpdates.Mine MineOf(Product p, Dictionary<string, PictureRecord> pics, VariantIndex vx)
        {
            // Skip is set for variants and for products that have variants; Apply also leaves both
            // kinds out.
            var m = new CatalogUpdates.Mine
            {
                Id = p.Id, Name = p.Name, Description = p.Description, Barcode = p.Barcode, Category = p.Category,
                Skip = p.IsVariant || (vx != null ? vx.HasVariants(p) : Store.HasVariants(p))
            };
            string file = (p.Image ?? "").Trim();
            string path = file.Length == 0 ? "" : Path.Combine(Path.Combine(Store.DataDir, "images"), file);
            // HasPicture needs a non-blank Image that names a file which exists in the images
            // folder.
            m.HasPicture = path.Length > 0 && File.Exists(path);
            PictureRecord rec;
            // A record only counts when it is for the same id and the same file name (case
            // ignored) and has a stored sha.
            if (m.HasPicture && pics != null && pics.TryGetValue(p.Id, out rec)
                && string.Equals(rec.File, file, StringComparison.OrdinalIgnoreCase) && rec.FileSha.Length > 0)
            {
                try
                {
                    // The file is hashed again now, so an image that was replaced or edited under
                    // the same name gives a different sha and stays marked as not from the
                    // catalog; a read error also leaves it that way.
                    if (string.Equals(Sha(File.ReadAllBytes(path)), rec.FileSha, StringComparison.OrdinalIgnoreCase))
                    {
                        m.PictureFromCatalog = true;
                        m.PictureSource = rec.SourceSha;
                    }
                }
                catch (Exception) { }
            }
            return m;
        }

        public static CatalogUpdates.Options Options()
        {
            CatalogPack pack = CatalogIndex.Pack;
            string packVersion = pack == null ? "" : pack.Version;
            lock (_picSha)
            {
                // The cache is keyed on the pack's Version string, and no pack counts as the empty
                // version, so a new pack with a different version starts with an empty cache.
                if (_picShaFor != packVersion) { _picSha.Clear(); _picShaFor = packVersion; }
            }
            return new CatalogUpdates.Options
            {
                Dismissed = Dismissed(),
                CategoryKey = delegate(string c) { return ProductIO.CategoryKey(c); },
                PictureSource = delegate(CatalogItem it)
                {
                    // Items without an image give an empty sha, which matches the value Sha
                    // returns for null bytes.
                    if (it == null || !it.HasImage) return "";
                    string v;
                    lock (_picSha) { if (_picSha.TryGetValue(it.Picture, out v)) return v; }
                    // Hashing is done outside the lock, so two threads may hash the same picture
                    // at once; both then store the same value.
                    v = Sha(CatalogIndex.Picture(it));
                    lock (_picSha) { _picSha[it.Picture] = v; }
                    return v;
                }
            };
        }

        /// <summary>
        /// The catalog from CatalogIndex as an engine index, built once per pack.
        /// </summary>
        public static CatalogUpdates.Index Index()
        {
            CatalogPack pack = CatalogIndex.Pack;
            if (pack == null) return null;
            lock (_lock)
            {
                // The cache is compared by object reference, so a newly loaded pack object
                // rebuilds the index even when its content is unchanged.
                if (!ReferenceEquals(_indexFor, pack) || _index == null)
                {
                    _index = new CatalogUpdates.Index(pack.Items);
                    _indexFor = pack;
                }
                return _index;
            }
        }

        // Catalog picture shas, cleared whenever the pack version changes.
        static readonly Dictionary<int, string> _picSha = new Dictionary<int, string>();
        static string _picShaFor = "";

        static CatalogUpdates.Index _index;
        static CatalogPack _indexFor;
        static List<CatalogUpdates.Suggestion> _last;
        static DateTime _lastAt = DateTime.MinValue;

        /// <summary>The suggestions for every product right now.</summary>
        public static List<CatalogUpdates.Suggestion> Compute()
        {
            // Nothing is stored when unavailable, so LastCount keeps its previous value.
            if (!Available) return new List<CatalogUpdates.Suggestion>();
            List<CatalogUpdates.Suggestion> s = CatalogUpdates.Compute(Mine(), Index(), Options());
            lock (_lock) { _last = s; _lastAt = DateTime.Now; }
            return s;
        }

        /// <summary>One product's suggestion right now.</summary>
        public static CatalogUpdates.Suggestion For(Product p)
        {
            // Null when the product is missing or updates are unavailable; the product must also
            // be found in Store.Products by reference, or the result is null.
            if (p == null || !Available) return null;
            Dictionary<string, PictureRecord> pics = Pictures();
            var mine = new List<CatalogUpdates.Mine>();
            CatalogUpdates.Mine first = null;
            foreach (Product q in Store.Products)
            {
                // Only the target gets a full projection, so only its picture file is read and
                // hashed; the other products carry just id, name and barcode.
                CatalogUpdates.Mine m = ReferenceEquals(q, p) ? MineOf(q, pics)
                    : new CatalogUpdates.Mine { Id = q.Id, Name = q.Name, Barcode = q.Barcode };
                if (ReferenceEquals(q, p)) first = m;
                mine.Add(m);
            }
            if (first == null) return null;
            return CatalogUpdates.For(first, mine, Index(), Options());
        }

        /// <summary>How many rows the last Compute carried, or -1 when none is held.</summary>
        public static int LastCount
        {
            // Reads -1 before the first Compute and again after Apply has cleared the held result.
            get { lock (_lock) { return _last == null ? -1 : _last.Count; } }
        }

        /// <summary>
        /// Computes once the catalog index is ready. done gets the suggestions, or null.
        /// </summary>
        public static void ComputeAsync(Action<List<CatalogUpdates.Suggestion>> done)
        {
            // When sharing is off, done is called at once with null; otherwise it runs after the
            // index has been ensured, and errors from Compute and from done are logged, not
            // thrown.
            if (!CatalogAccess.Sharing) { if (done != null) done(null); return; }
            CatalogIndex.EnsureAsync(delegate
            {
                List<CatalogUpdates.Suggestion> list = null;
                try { if (Available) list = Compute(); }
                catch (Exception ex) { Store.Log(ex); }
                if (done != null) { try { done(list); } catch (Exception ex) { Store.Log(ex); } }
            });
        }

        /// <summary>Suggestions in the list with a change not seen before.</summary>
        public static int NewCount(List<CatalogUpdates.Suggestion> list)
        {
            // Counts suggestions, not changes: one unseen change that is not an Ask is enough, and
            // break stops the inner loop. For example, a suggestion with three unseen changes adds
            // 1.
            if (list == null) return 0;
            HashSet<string> seen = Seen();
            int n = 0;
            foreach (CatalogUpdates.Suggestion s in list)
            {
                foreach (CatalogUpdates.Change c in s.Changes)
                {
                    // Changes marked Ask never add to the count, whether or not they have been
                    // seen.
                    if (!c.Ask && !seen.Contains(CatalogUpdates.DismissKey(s.ProductId, c))) { n++; break; }
                }
            }
            return n;
        }

        public static void MarkSeen(List<CatalogUpdates.Suggestion> list)
        {
            if (list == null) return;
            try
            {
                // Ask changes are recorded too, and seen.Add also stops a key from being written
                // twice within one list.
                HashSet<string> seen = Seen();
                var sb = new StringBuilder();
                foreach (CatalogUpdates.Suggestion s in list)
                    foreach (CatalogUpdates.Change c in s.Changes)
                    {
                        string k = CatalogUpdates.DismissKey(s.ProductId, c);
                        if (seen.Add(k)) sb.Append(k).Append("\r\n");
                    }
                // Nothing is written when every key was already seen.
                if (sb.Length == 0) return;
                lock (_lock) { Directory.CreateDirectory(Dir); File.AppendAllText(SeenPath, sb.ToString(), new UTF8Encoding(false)); }
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        static HashSet<string> Seen()
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // Lines are trimmed, so stray spaces or a trailing carriage return do not create
                // separate keys.
                if (File.Exists(SeenPath))
                    foreach (string line in File.ReadAllLines(SeenPath, Encoding.UTF8))
                        if (line.Trim().Length > 0) set.Add(line.Trim());
            }
            catch (Exception ex) { Store.Log(ex); }
            return set;
        }

        /// <summary>One list row ticked in the desk: the offer and the fields to apply.</summary>
        public sealed class Pick
        {
            public CatalogUpdates.Suggestion Suggestion;
            public readonly List<string> Fields = new List<string>();
        }

        /// <summary>
        /// Remembers the picked fields as ignored and returns how many there were.
        /// </summary>
        public static int Dismiss(List<Pick> picks)
        {
            // The returned count is the number of ticked fields, which may differ from the number
            // of keys DismissKeys writes.
            int ignored = 0;
            var sb = new StringBuilder();
            // One time stamp is shared by the whole batch.
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv);
            Dictionary<string, PictureRecord> pics = Pictures();
            foreach (Pick p in picks)
            {
                Product cur = Store.FindById(p.Suggestion.ProductId);
                // The keys are built against the product as it is now; a product that no longer
                // exists gets a bare Mine with only the suggestion's id and name.
                CatalogUpdates.Mine before = cur != null ? MineOf(cur, pics)
                    : new CatalogUpdates.Mine { Id = p.Suggestion.ProductId, Name = p.Suggestion.ProductName };
                foreach (string key in CatalogUpdates.DismissKeys(before, p.Suggestion, p.Fields))
                    sb.Append(key).Append('\t').Append(now).Append("\r\n");
                ignored += p.Fields.Count;
            }
            if (sb.Length > 0)
            {
                lock (_lock) { Directory.CreateDirectory(Dir); File.AppendAllText(DismissedPath, sb.ToString(), new UTF8Encoding(false)); }
                Store.Log("catalog updates: " + ignored + " changes ignored");
            }
            return ignored;
        }

        public static int Apply(List<Pick> picks)
        {
            // Picks with no fields are dropped; if none remain, the method returns 0 before any
            // backup is made.
            List<Pick> run = picks.FindAll(delegate(Pick x) { return x.Fields.Count > 0; });
            if (run.Count == 0) return 0;
            // The backup is made before any product changes, and its path ends up in the log line.
            string backup = BackupOverride != null ? BackupOverride() : Backup.Create(Path.Combine(Store.AppDir, "Backups"));

            Dictionary<string, PictureRecord> pics = Pictures();
            var byId = new Dictionary<string, CatalogUpdates.Suggestion>(StringComparer.Ordinal);
            // A fresh Compute is used so each pick is resolved against current data; while
            // available, a pick whose product no longer has a suggestion is skipped.
            if (Available)
                foreach (CatalogUpdates.Suggestion s in Compute()) byId[s.ProductId] = s;
            var lines = new List<string>();
            string who = Session.Name;
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv);
            int n = 0;
            var vx = new VariantIndex(Store.Products);
            foreach (Pick pick in run)
            {
                Product p = vx.FindById(pick.Suggestion.ProductId);
                // Variants and products that have variants are never changed here, matching the
                // Skip flag in MineOf.
                if (p == null || p.IsVariant || vx.HasVariants(p)) continue;
                CatalogUpdates.Mine mine = MineOf(p, pics, vx);
                CatalogUpdates.Suggestion sug;
                // Only when updates are unavailable does the pick's own stored suggestion stand
                // in.
                if (!byId.TryGetValue(p.Id, out sug)) sug = Available ? null : pick.Suggestion;
                if (sug == null) continue;
                CatalogUpdates.Result r = CatalogUpdates.Resolve(mine, sug, pick.Fields);
                if (r.Applied.Count == 0) continue;
                // A name or barcode another product already holds is not taken over.
                if (r.Name != p.Name && ProductIO.NameOwner(r.Name, p.Parent, p) != null)
                { r.Name = p.Name; r.Applied.Remove("name"); r.Applied.Remove("size"); }
                if (r.Barcode != p.Barcode && ProductIO.BarcodeOwner(r.Barcode, Store.Products, p) != null)
                { r.Barcode = p.Barcode; r.Applied.Remove("barcode"); }
                // Each field is compared with the product's current value, and the audit line gets
                // the old value before the property is overwritten.
                bool changed = false;
                if (r.Name != p.Name) { lines.Add(Line(now, p, "name", p.Name, r.Name, who)); p.Name = r.Name; changed = true; }
                if (r.Description != p.Description) { lines.Add(Line(now, p, "description", p.Description, r.Description, who)); p.Description = r.Description; changed = true; }
                if (r.Barcode != p.Barcode) { lines.Add(Line(now, p, "barcode", p.Barcode, r.Barcode, who)); p.Barcode = r.Barcode; changed = true; }
                if (r.Category != p.Category) { lines.Add(Line(now, p, "category", p.Category, r.Category, who)); p.Category = r.Category; changed = true; }
                if (r.Picture)
                {
                    // If the catalog gives no bytes, the picture is left as it is and counts as no
                    // change.
                    byte[] fileBytes = CatalogIndex.Picture(sug.Item);
                    if (fileBytes != null)
                    {
                        try
                        {
                            // The current image is copied into the backup before CatalogNet.Keep
                            // stores the new one and Image is pointed at it.
                            KeepOld(backup, p.Image);
                            string was = p.Image;
                            p.Image = CatalogNet.Keep(fileBytes, p.Id);
                            CloudLink.NotePicture(p.Id);
                            lines.Add(Line(now, p, "picture", was, p.Image, who));
                            changed = true;
                        }
                        catch (Exception ex) { Store.Log(ex); }
                    }
                }
                // n counts products with at least one change, not fields; lines.Count holds the
                // field count.
                if (changed) n++;
            }
            // Products are saved only when something changed, and then once for the whole batch.
            if (n == 0) return 0;
            Store.SaveProducts();
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Dir);
                    // One append, so the record is written in a single go.
                    File.AppendAllText(AppliedPath, string.Concat(lines.ToArray()), new UTF8Encoding(false));
                }
            }
            catch (Exception ex) { Store.Log(ex); }
            Store.Log("catalog updates: " + n + " products updated (" + lines.Count + " changes), backup " + backup);
            // Clears the held result so LastCount reads -1 until the next Compute.
            lock (_lock) { _last = null; }
            return n;
        }

        /// <summary>
        /// When set, its return value is used as the backup path and Backup.Create is not called.
        /// </summary>
        internal static Func<string> BackupOverride;

        static string Line(string now, Product p, string field, string from, string to, string who)
        {
            // Columns are time, product id, field, old value, new value and user; a null value
            // becomes an empty column.
            return now + "\t" + Tsv.Clean(p.Id) + "\t" + field + "\t" + Tsv.Clean(from ?? "") + "\t" + Tsv.Clean(to ?? "") + "\t" + Tsv.Clean(who ?? "") + "\r\n";
        }

        static void KeepOld(string backup, string file)
        {
            try
            {
                // Does nothing when there is no backup path, no image name or no file on disk; an
                // existing copy in the backup is overwritten, and errors are only logged.
                if (Fmt.IsBlank(backup) || Fmt.IsBlank(file)) return;
                string path = Path.Combine(Path.Combine(Store.DataDir, "images"), file);
                if (!File.Exists(path)) return;
                string dir = Path.Combine(backup, "images");
                Directory.CreateDirectory(dir);
                File.Copy(path, Path.Combine(dir, file), true);
            }
            catch (Exception ex) { Store.Log(ex); }
        }
    }
}
