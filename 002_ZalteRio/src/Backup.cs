/*
 * Copies the till's data files and folders into a timestamped backup folder, lists and describes
 * backups found under a root, and restores chosen groups of files from one. Create copies every
 * file through WriteVerified, which hashes the bytes and records a manifest entry. It then writes
 * the manifest, checks the whole folder against it, and only then renames the ".partial" build
 * folder into place. Find filters folders with IsBackup and describes each with Read, which draws
 * on backup.info, then bundle.info, then counts made from the files themselves. Restore refuses a
 * folder that fails its manifest, takes a safety backup through Create, copies the groups its
 * flags select, and reloads the store in a finally. It leaves SalesKept, SafetyCopy and
 * LastSalesAside set for callers to read afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZalteRio
{
    // Backup and restore of the data folder, to the backup folder on disk or a
    // USB stick.
    //
    // A backup is a folder named <brand>-Backup-yyyy-MM-dd_HHmmss. It carries a
    // manifest with a hash for every file, and a restore is refused if any of
    // those hashes is wrong.
    public static class Backup
    {
        /// <summary>
        /// Sits between the cleaned brand and the timestamp in every backup folder name that Create
        /// builds.
        /// </summary>
        const string PREFIX = "-Backup-";
        /// <summary>
        /// A folder whose name ends with this is still being built. IsBackup ignores such folders,
        /// ignoring case, and Create treats them as taken names.
        /// </summary>
        public const string PartialSuffix = ".partial";
        /// <summary>
        /// When the trimmed first line of backup.info equals this text, Read marks the backup
        /// FromCloud, and Restore then merges the settings instead of replacing them.
        /// </summary>
        public const string CloudExportLine = "SolsaTec Cloud export";
        /// <summary>
        /// Reset to false at the start of each Restore. It is set to true only when sales were
        /// asked for but the backup has no sales folder.
        /// </summary>
        public static bool SalesKept;

        /// <summary>
        /// Replaces each invalid file-name character and each space with '-', then trims the dashes
        /// at both ends. For example, " My Shop " becomes "-My-Shop-" and then "My-Shop". A name
        /// with nothing left falls back to "POS".
        /// </summary>
        internal static string SafeBrand()
        {
            string s = Brand.Name;
            foreach (char ch in Path.GetInvalidFileNameChars())
            {
                s = s.Replace(ch, '-');
            }
            s = s.Replace(' ', '-').Trim('-');
            return s.Length == 0 ? "POS" : s;
        }

        /// <summary>
        /// Top-level data files that Create copies when they exist; absent names are skipped
        /// without error. Restore does not read this list but copies the files group by group.
        /// </summary>
        static readonly string[] Files = {
            "settings.txt", "products.txt", "customers.txt",
            "users.txt", "credit.tsv", "counter.txt", "logo.png",
            "suppliers.txt", "receiving.tsv", "shifts.tsv",
            "payables.tsv", "expenses.tsv", "tax_settlements.tsv",
            "points.tsv",
            "payqr.png",
            "lots.tsv", "lots-moves.tsv", "promotions.json", "staff.txt", "attendance.tsv", "staff-ledger.tsv",
            "rst.json",
            "instalments.tsv", "deposits.tsv",
            "jobs.tsv", "credit-book.tsv",
            "driver-settlements.tsv", "till-events.tsv",
            "delivery-audit.txt",
        };

        /// <summary>
        /// The on-disk backups folder is always the first entry. Each ready removable drive then
        /// adds one entry pointing at "&lt;brand&gt;-Backups" in its root. If drive enumeration
        /// throws, the error is logged and the entries found so far are still returned.
        /// </summary>
        public static List<KeyValuePair<string, string>> Targets()
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            list.Add(new KeyValuePair<string, string>(L.T("bk_on_disk"), Store.BackupsDir));
            try
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (!d.IsReady || d.DriveType != DriveType.Removable) { continue; }
                    // The volume label is shown in parentheses only when it can be read. A drive
                    // whose label throws is listed by its name alone.
                    string ldr = d.Name + (Safe(d) ? " " + Vol(d) : "");
                    list.Add(new KeyValuePair<string, string>(L.T("bk_usb") + " " + ldr,
                        Path.Combine(d.RootDirectory.FullName, SafeBrand() + "-Backups")));
                }
            }
            catch (Exception ex) { Store.Log(ex); }
            return list;
        }

        /// <summary>
        /// Reading VolumeLabel can throw on some drives, so any failure counts as no label.
        /// </summary>
        static bool Safe(DriveInfo d)
        {
            try { return d.VolumeLabel != null; } catch { return false; }
        }
        static string Vol(DriveInfo d)
        {
            try { return "(" + d.VolumeLabel + ")"; } catch { return ""; }
        }

        // Builds into a folder ending ".partial" and only renames it once every
        // file is in, so a copy that fails half-done is not offered as a restore
        // point.
        public static string Create(string destRoot)
        {
            // The timestamp has one-second precision, so two backups in the same second share a
            // name. The loop below tells them apart.
            string name = SafeBrand() + PREFIX + DateTime.Now.ToString("yyyy-MM-dd_HHmmss", Fmt.Inv);
            string dir = Path.Combine(destRoot, name);
            string final = dir;
            int n = 2;
            // If "name" or "name.partial" exists, the loop tries "name-2", then "name-3", and so
            // on. A leftover ".partial" folder from an interrupted run therefore blocks its name
            // and is never reused or overwritten.
            while (Directory.Exists(final) || Directory.Exists(final + PartialSuffix))
            {
                final = dir + "-" + n.ToString(Fmt.Inv); n++;
            }
            string building = final + PartialSuffix;
            Directory.CreateDirectory(building);

            List<BackupManifest.Entry> manifest = new List<BackupManifest.Entry>();
            // Any read, write or hash mismatch throws out of Create and leaves the ".partial"
            // folder behind; Find never lists it.
            foreach (string f in Files)
            {
                string src = Path.Combine(Store.DataDir, f);
                if (File.Exists(src)) { CopyVerified(src, building, f, manifest); }
            }
            foreach (string f in HrDesk.Files)
            {
                string src = Path.Combine(Store.DataDir, f);
                if (File.Exists(src)) { CopyVerified(src, building, f, manifest); }
            }
            foreach (string f in ProcDesk.Files)
            {
                string src = Path.Combine(Store.DataDir, f);
                if (File.Exists(src)) { CopyVerified(src, building, f, manifest); }
            }
            // Folders are copied recursively under the fixed relative names that Restore looks
            // for: sales, stock, po, images, eta and held.
            string sales = Store.SalesDir;
            if (Directory.Exists(sales)) { CopyDirVerified(sales, building, "sales", manifest); }
            if (Directory.Exists(StockLog.Dir)) { CopyDirVerified(StockLog.Dir, building, "stock", manifest); }
            string po = Path.Combine(Store.DataDir, "po");
            if (Directory.Exists(po)) { CopyDirVerified(po, building, "po", manifest); }
            // the item pictures and the eta folder
            string img = Path.Combine(Store.DataDir, "images");
            string eta = Path.Combine(Store.DataDir, "eta");
            if (Directory.Exists(img)) { CopyDirVerified(img, building, "images", manifest); }
            if (Directory.Exists(eta)) { CopyDirVerified(eta, building, "eta", manifest); }
            // held bills
            string held = Path.Combine(Store.DataDir, "held");
            if (Directory.Exists(held)) { CopyDirVerified(held, building, "held", manifest); }
            // counted on THIS PC before the backup is taken
            int receipts = 0;
            // Counts the sales from a fixed early start date up to today. Any failure leaves 0
            // rather than stopping the backup.
            try { receipts = Store.LoadSales(new DateTime(2000, 1, 1), DateTime.Today).Count; }
            catch { }

            // Tab-separated key/value lines that Read parses. Read accepts TIME only in the exact
            // pattern yyyy-MM-dd HH:mm:ss and otherwise uses the folder's write time.
            System.Text.StringBuilder info = new System.Text.StringBuilder();
            info.Append("BRAND\t").Append(Brand.Name).Append("\r\n");
            info.Append("TIME\t").Append(Fmt.DateTime(DateTime.Now)).Append("\r\n");
            info.Append("RECEIPTS\t").Append(receipts.ToString(Fmt.Inv)).Append("\r\n");
            info.Append("PRODUCTS\t").Append(Store.Products.Count.ToString(Fmt.Inv)).Append("\r\n");
            // backup.info goes through WriteVerified so it is hashed and listed. The manifest
            // below is written directly and has no entry of its own.
            WriteVerified(new System.Text.UTF8Encoding(false).GetBytes(info.ToString()), building, "backup.info", manifest);
            using (FileStream ms = new FileStream(Path.Combine(building, "backup.manifest"), FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] data = new System.Text.UTF8Encoding(false).GetBytes(BackupManifest.Text(manifest));
                // Flush(true) pushes the manifest to the disk before Check reads it back.
                ms.Write(data, 0, data.Length); ms.Flush(true);
            }
            // Re-reads every file listed in the manifest. A non-empty result names what failed,
            // and the build folder is then left unrenamed.
            string bad = BackupManifest.Check(building, false);
            if (bad.Length > 0)
            {
                throw new IOException(L.T("bk_verify_failed", bad));
            }
            // The rename happens only after the check passes, so a finished name always means a
            // verified folder.
            Directory.Move(building, final);
            return final;
        }

        // Folders ending ".partial" are skipped; the result lists complete
        // backups first.
        public static List<BackupInfo> Find(string root)
        {
            // A blank root gives an empty list without touching the disk.
            List<BackupInfo> list = new List<BackupInfo>();
            if (Fmt.IsBlank(root)) { return list; }
            try
            {
                // The chosen folder may itself be a backup, or it may hold backups one level down.
                // Deeper folders are not searched.
                if (IsBackup(root)) { list.Add(Read(root)); }
                if (Directory.Exists(root))
                {
                    foreach (string dir in Directory.GetDirectories(root))
                    {
                        if (IsBackup(dir)) { list.Add(Read(dir)); }
                    }
                }
            }
            catch (Exception ex) { Store.Log(ex); }
            // Incomplete backups are still listed, after all complete ones, newest first within
            // each group.
            list.Sort(delegate (BackupInfo a, BackupInfo b)
            {
                // complete first, and newest among those, so the default
                // selection is the one that can still be restored.
                return a.Complete == b.Complete ? b.Time.CompareTo(a.Time)
                    : (a.Complete ? -1 : 1);
            });
            return list;
        }

        /// <summary>
        /// Besides proper backups, a plain copy of a data folder that holds products.txt or
        /// settings.txt also qualifies. Any exception counts as not a backup.
        /// </summary>
        static bool IsBackup(string dir)
        {
            try
            {
                if (dir.TrimEnd('\\', '/').EndsWith(PartialSuffix, StringComparison.OrdinalIgnoreCase)) { return false; }
                return Directory.Exists(dir) && (File.Exists(Path.Combine(dir, "backup.info"))
                    || File.Exists(Path.Combine(dir, "products.txt")) || File.Exists(Path.Combine(dir, "settings.txt")));
            }
            catch { return false; }
        }

        /// <summary>
        /// With a manifest, every listed hash must match. Without one, the presence of an info file
        /// is enough. A folder holding only products.txt is listed but marked incomplete.
        /// </summary>
        static bool IsComplete(string dir)
        {
            if (File.Exists(Path.Combine(dir, "backup.manifest"))) { return BackupManifest.Check(dir, false).Length == 0; }
            // without a manifest, an info file is the one check that can be made
            return File.Exists(Path.Combine(dir, "backup.info")) || File.Exists(Path.Combine(dir, "bundle.info"));
        }

        /// <summary>
        /// backup.info takes precedence. bundle.info fills only the fields still unset, file counts
        /// fill any counts still missing, and the folder's write time stands in for a missing time.
        /// </summary>
        static BackupInfo Read(string dir)
        {
            BackupInfo b = new BackupInfo();
            b.Path = dir;
            try { b.Complete = IsComplete(dir); }
            catch (Exception ex) { Store.Log(ex); b.Complete = false; }
            b.HasSettings = File.Exists(Path.Combine(dir, "settings.txt"));
            b.HasProducts = File.Exists(Path.Combine(dir, "products.txt"));
            b.HasCustomers = File.Exists(Path.Combine(dir, "customers.txt")) || File.Exists(Path.Combine(dir, "credit.tsv"));
            b.HasUsers = File.Exists(Path.Combine(dir, "users.txt"));
            b.HasSales = Directory.Exists(Path.Combine(dir, "sales"));
            string info = Path.Combine(dir, "backup.info");
            bool counts = false, productsFromInfo = false;
            if (File.Exists(info))
            {
                string[] rows = File.ReadAllLines(info, System.Text.Encoding.UTF8);
                if (rows.Length > 0 && rows[0].Trim() == CloudExportLine) { b.FromCloud = true; }
                foreach (string line in rows)
                {
                    // Lines without a tab are ignored, and a key repeated later overwrites the
                    // earlier value.
                    string[] kv = line.Split('\t');
                    if (kv.Length >= 2)
                    {
                        if (kv[0] == "BRAND") { b.Brand = kv[1]; }
                        else if (kv[0] == "TIME") { DateTime.TryParseExact(kv[1], "yyyy-MM-dd HH:mm:ss", Fmt.Inv, System.Globalization.DateTimeStyles.None, out b.Time); }
                        else if (kv[0] == "RECEIPTS") { counts = int.TryParse(kv[1], out b.Receipts); }
                        else if (kv[0] == "PRODUCTS") { productsFromInfo = int.TryParse(kv[1], out b.Products); }
                    }
                }
            }
            // a bundle (bundle.info) is a backup like any other
            string bundleInfo = Path.Combine(dir, "bundle.info");
            // Keys here are lower case. The time is used only when Time is still MinValue, and
            // counts only when backup.info gave none that parsed. For example, "RECEIPTS\tabc"
            // leaves counts false, so a "receipts" line here can still supply the number.
            if (File.Exists(bundleInfo))
            {
                foreach (string line in File.ReadAllLines(bundleInfo, System.Text.Encoding.UTF8))
                {
                    string[] kv = line.Split('\t');
                    if (kv.Length >= 2)
                    {
                        // Any version value starting with "cloud", in any case, marks the backup
                        // FromCloud.
                        if (kv[0] == "version" && kv[1].StartsWith("cloud", StringComparison.OrdinalIgnoreCase)) { b.FromCloud = true; }
                        else if (kv[0] == "time" && b.Time == DateTime.MinValue) { DateTime.TryParseExact(kv[1], "yyyy-MM-dd HH:mm:ss", Fmt.Inv, System.Globalization.DateTimeStyles.None, out b.Time); }
                        else if (kv[0] == "receipts" && !counts) { counts = int.TryParse(kv[1], out b.Receipts); }
                        else if (kv[0] == "products" && !productsFromInfo) { productsFromInfo = int.TryParse(kv[1], out b.Products); }
                    }
                }
            }
            // Fallback counts parse the whole products file and every sales file, which can be
            // slow for large backups.
            if (!productsFromInfo && b.HasProducts) { b.Products = CountProducts(dir); }
            if (!counts && b.HasSales) { b.Receipts = CountReceipts(dir); }
            // A failed TryParseExact leaves Time at MinValue, so such a backup also falls back to
            // the folder's last write time.
            if (b.Time == DateTime.MinValue)
            {
                try { b.Time = Directory.GetLastWriteTime(dir); } catch { }
            }
            return b;
        }

        /// <summary>
        /// Path of the backup Restore made of this PC's data before copying. It is not cleared when
        /// a restore with every flag false skips that step.
        /// </summary>
        public static string SafetyCopy = "";
        // Where the sales that a restore replaced were moved to.
        public static string LastSalesAside = "";

        // Writes the receipt and product counts into bundle.info, unless
        // backup.info already carries both.
        public static void NoteCounts(string dir)
        {
            // Acts only on folders that have bundle.info. Read supplies the counts, from the info
            // files or by parsing the data files. Errors are logged, not thrown.
            try
            {
                string info = Path.Combine(dir, "bundle.info");
                if (!File.Exists(info)) { return; }
                BackupInfo b = Read(dir);
                string bi = Path.Combine(dir, "backup.info");
                // Both keys are found by a plain text search of backup.info, not by parsing it.
                string already = File.Exists(bi) ? File.ReadAllText(bi, System.Text.Encoding.UTF8) : "";
                if (already.IndexOf("RECEIPTS\t", StringComparison.Ordinal) >= 0
                    && already.IndexOf("PRODUCTS\t", StringComparison.Ordinal) >= 0) { return; }
                File.AppendAllText(info, "receipts\t" + b.Receipts.ToString(Fmt.Inv)
                    + "\r\nproducts\t" + b.Products.ToString(Fmt.Inv) + "\r\n",
                    new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>
        /// Returns 0, and logs the error, when products.txt is missing or cannot be parsed.
        /// </summary>
        public static int CountProducts(string dir)
        {
            try
            {
                return Tsv.ParseProducts(File.ReadAllLines(Path.Combine(dir, "products.txt"), System.Text.Encoding.UTF8)).Count;
            }
            catch (Exception ex) { Store.Log(ex); return 0; }
        }

        public static int CountReceipts(string dir)
        {
            int n = 0;
            try
            {
                string sales = Path.Combine(dir, "sales");
                if (Directory.Exists(sales))
                {
                    foreach (string m in Directory.GetDirectories(sales))
                    {
                        foreach (string f in Directory.GetFiles(m, "*.tsv"))
                        {
                            n += Tsv.ParseSaleTsv(File.ReadAllText(f, System.Text.Encoding.UTF8)).Count;
                        }
                    }
                }
            }
            catch (Exception ex) { Store.Log(ex); }
            return n;
        }

        /// <summary>
        /// Reads the whole file into memory first. The share mode lets the file stay open for
        /// writing or deleting elsewhere while it is read.
        /// </summary>
        static void CopyVerified(string src, string root, string rel, List<BackupManifest.Entry> done)
        {
            byte[] data;
            using (FileStream fs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (MemoryStream ms = new MemoryStream())
            {
                fs.CopyTo(ms); data = ms.ToArray();
            }
            WriteVerified(data, root, rel, done);
        }

        /// <summary>
        /// rel uses '/' separators. They become platform separators on disk and go back to '/' in
        /// the manifest entry. The hash is taken from the bytes in memory before the write.
        /// </summary>
        static void WriteVerified(byte[] data, string root, string rel, List<BackupManifest.Entry> done)
        {
            string target = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string hash;
            using (MemoryStream mh = new MemoryStream(data)) { hash = BackupManifest.Hash(mh); }
            using (FileStream fs = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(data, 0, data.Length); fs.Flush(true);
            }
            // Hash the bytes written, not the bytes read, so a failed write is
            // not published as a good copy.
            if (BackupManifest.HashFile(target) != hash) { throw new IOException(L.T("bk_verify_failed", rel)); }
            // Size is the byte count of the data that was written and re-checked.
            done.Add(new BackupManifest.Entry { Path = rel.Replace('\\', '/'), Size = data.Length, Sha256 = hash });
        }

        /// <summary>
        /// Creates each folder even when it is empty, but only files get manifest entries, so empty
        /// folders are not listed in the manifest.
        /// </summary>
        static void CopyDirVerified(string src, string root, string rel, List<BackupManifest.Entry> done)
        {
            Directory.CreateDirectory(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            foreach (string f in Directory.GetFiles(src))
            {
                CopyVerified(f, root, rel + "/" + Path.GetFileName(f), done);
            }
            foreach (string d in Directory.GetDirectories(src))
            {
                CopyDirVerified(d, root, rel + "/" + Path.GetFileName(d), done);
            }
        }

        /// <summary>
        /// Steps run in order: manifest check, metadata read, reset of the statics, safety backup,
        /// group copies, the stock and eta folders, then a reload. Reconcile and the sync and till
        /// notes run only after the reload.
        /// </summary>
        public static void Restore(string backupDir, bool settings, bool products, bool customers, bool users, bool sales)
        {
            Directory.CreateDirectory(Store.DataDir);
            // A backup whose files fail their hashes is refused.
            if (File.Exists(Path.Combine(backupDir, "backup.manifest")))
            {
                // Folders without a manifest skip this check and are restored as they are.
                string badRestore = BackupManifest.Check(backupDir, true);
                if (badRestore.Length > 0) { throw new InvalidOperationException(L.T("bk_damaged", badRestore)); }
            }
            // Read before anything is copied, so FromCloud and Time describe the backup and not
            // the data after the restore.
            BackupInfo meta = Read(backupDir);
            SalesKept = false;
            LastSalesAside = "";
            // This PC's data is backed up first, so a restore can be undone.
            if (settings || products || customers || users || sales)
            {
                try
                {
                    // If the safety backup fails, the restore stops before any data file has been
                    // changed.
                    SafetyCopy = Create(Store.BackupsDir);
                    Store.Log("restore: this PC's data was backed up first to " + Path.GetFileName(SafetyCopy));
                }
                catch (Exception ex) { throw new InvalidOperationException(L.T("bk_verify_failed", ex.Message), ex); }
            }
            // The finally reloads the store even when a copy throws partway, so the in-memory data
            // matches whatever reached the disk.
            try
            {
            if (settings)
            {
                // A cloud backup is merged so that this till's local machine
                // settings are kept.
                if (meta.FromCloud) { MergeCloudSettings(backupDir); }
                else { RestoreSettingsFile(backupDir); }
                // Copy skips files the backup lacks, so a missing logo or payment QR image leaves
                // the current one in place.
                Copy(backupDir, "logo.png");
                Copy(backupDir, "payqr.png");
            }
            if (products)
            {
                Copy(backupDir, "products.txt");
                CopyImages(backupDir);
                Copy(backupDir, "lots.tsv");
                Copy(backupDir, "lots-moves.tsv");
                Copy(backupDir, "promotions.json");
                string po = Path.Combine(backupDir, "po");
                // CopyDir overwrites files with the same name but keeps any extra purchase-order
                // files already present here.
                if (Directory.Exists(po)) { CopyDir(po, Path.Combine(Store.DataDir, "po")); }
                foreach (string f in ProcDesk.Files) { Copy(backupDir, f); }
            }
            if (customers)
            {
                // The customers group also carries suppliers, receiving, payables and expenses.
                Copy(backupDir, "customers.txt");
                Copy(backupDir, "credit.tsv");
                Copy(backupDir, "points.tsv");
                foreach (string f in InsDesk.Files) { Copy(backupDir, f); }
                foreach (string f in JobDesk.Files) { Copy(backupDir, f); }
                foreach (string f in CreditBookDesk.Files) { Copy(backupDir, f); }
                Copy(backupDir, "suppliers.txt");
                Copy(backupDir, "receiving.tsv");
                Copy(backupDir, "payables.tsv");
                Copy(backupDir, "expenses.tsv");
            }
            if (users)
            {
                Copy(backupDir, "users.txt");
                Copy(backupDir, "staff.txt");
                foreach (string f in HrDesk.FilesWithUsers) { Copy(backupDir, f); }
            }
            // The records tied to sales are restored only together with the sales;
            // a backup without sales keeps the current ones.
            string salesPath = Path.Combine(backupDir, "sales");
            // A sales restore from a backup that has no sales folder changes nothing in the sales
            // group; only SalesKept and the log record it.
            if (sales && !Directory.Exists(salesPath))
            {
                SalesKept = true;
                Store.Log("restore: " + Path.GetFileName(backupDir.TrimEnd('\\', '/')) + " holds no sales - the current sales are kept");
            }
            else if (sales)
            {
                Copy(backupDir, "shifts.tsv");
                Copy(backupDir, "tax_settlements.tsv");
                Copy(backupDir, "attendance.tsv");
                Copy(backupDir, "staff-ledger.tsv");
                foreach (string f in HrDesk.FilesWithSales) { Copy(backupDir, f); }
                Copy(backupDir, "driver-settlements.tsv");
                Copy(backupDir, "till-events.tsv");
                // The delivery audit is merged, adding only, so changes recorded
                // since the backup survive.
                int promiseAdded = PromiseAuditFile.Merge(Path.Combine(backupDir, "delivery-audit.txt"),
                    Path.Combine(Store.DataDir, "delivery-audit.txt"));
                if (promiseAdded > 0)
                {
                    Store.Log("restore: " + promiseAdded.ToString(Fmt.Inv) + " promised-delivery change(s) added to delivery-audit.txt");
                }

                string dir = Store.SalesDir;
                if (Directory.Exists(dir))
                {
                    // The current sales are moved aside beside the restored ones,
                    // not thrown away.
                    string aside = dir + "-before-restore-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", Fmt.Inv);
                    // Example: sales-before-restore-<stamp>, and then
                    // sales-before-restore-<stamp>-2 if that name is taken.
                    string final = aside;
                    int n = 2;
                    while (Directory.Exists(final)) { final = aside + "-" + n.ToString(Fmt.Inv); n++; }
                    Directory.Move(dir, final);
                    LastSalesAside = final;
                    Store.Log("restore: the sales before the restore are kept in " + Path.GetFileName(final));
                }
                // The current folder has just been moved away, or never existed, so the restored
                // sales replace the old ones rather than merge with them.
                CopyDir(Path.Combine(backupDir, "sales"), dir);
                string held = Path.Combine(backupDir, "held");
                // CopyMissing never overwrites, so bills held on this till since the backup
                // survive.
                if (Directory.Exists(held)) { CopyMissing(held, Path.Combine(Store.DataDir, "held")); }
                // The receipt counter is set from this PC's and the backup's
                // counters, by RestoreRules.Counter.
                string counterPath = Path.Combine(Store.DataDir, "counter.txt");
                string backupCounter = Path.Combine(backupDir, "counter.txt");
                // Passes null for any counter file that does not exist, and RestoreRules.Counter
                // chooses the value to write.
                int target = RestoreRules.Counter(File.Exists(counterPath) ? File.ReadAllText(counterPath) : null,
                    File.Exists(backupCounter) ? File.ReadAllText(backupCounter) : null);
                Store.WriteAtomic(counterPath, target.ToString(Fmt.Inv));
            }
            string stock = Path.Combine(backupDir, "stock");
            // the stock history is only given back when this PC has none
            if (products && Directory.Exists(stock) && StockLog.Files().Count == 0)
            {
                CopyDir(stock, StockLog.Dir);
            }
            string etaFrom = Path.Combine(backupDir, "eta");
            string etaTo = Path.Combine(Store.DataDir, "eta");
            // The eta folder is copied only with sales, and only when this PC has no eta folder at
            // all.
            if (sales && Directory.Exists(etaFrom) && !Directory.Exists(etaTo)) { CopyDir(etaFrom, etaTo); }
            }
            finally
            {
                Store.Reload();
            }
            if (products)
            {
                // Runs after the reload so it sees the restored products. A failure is logged and
                // does not undo the restore.
                try { StockLog.Reconcile("restore", "restore from " + Path.GetFileName(backupDir.TrimEnd('\\', '/'))); }
                catch (Exception ex) { Store.Log(ex); }
                SyncService.NoteRestored(Path.GetFileName(backupDir.TrimEnd('\\', '/')));
            }
            // Gets the backup's time, whether products were restored, and the moved-aside sales
            // path, which is empty when nothing was moved.
            if (sales || customers) { TillLink.NoteRestore(meta.Time, products, LastSalesAside); }
        }

        // Restores settings.txt while keeping the settings this till must keep.
        static void RestoreSettingsFile(string backupDir)
        {
            // Without settings.txt in the backup, the current settings stay. Otherwise a snapshot
            // of the current settings is handed to RestoreRules.SettingsText, and the result is
            // written atomically.
            string from = Path.Combine(backupDir, "settings.txt");
            if (!File.Exists(from)) { return; }
            Dictionary<string, string> keep = (Store.Settings != null)
                ? Store.Settings.Snapshot()
                : new Dictionary<string, string>();
            Store.WriteAtomic(Path.Combine(Store.DataDir, "settings.txt"),
                RestoreRules.SettingsText(File.ReadAllLines(from, System.Text.Encoding.UTF8), keep));
        }

        // Settings from a cloud backup: every shop-level setting applies; the
        // local-machine ones keep this till's own values. Returns the number
        // applied.
        public static int MergeCloudSettings(string backupDir)
        {
            string from = Path.Combine(backupDir, "settings.txt");
            if (!File.Exists(from)) { return 0; }
            int applied = 0;
            foreach (string raw in File.ReadAllLines(from, System.Text.Encoding.UTF8))
            {
                // The BOM is stripped from every line, though only a file's first line is likely
                // to carry one.
                string line = raw.TrimStart('\uFEFF');
                if (line.Trim().Length == 0 || line.StartsWith("#")) { continue; }
                int eq = line.IndexOf('=');
                // eq <= 0 skips lines without '=' and lines that start with it, such as "=x".
                if (eq <= 0) { continue; }
                string key = line.Substring(0, eq).Trim();
                // The value is not trimmed: "tax = 5" gives key "tax" and value " 5".
                string value = line.Substring(eq + 1);
                if (key.Length == 0 || CloudSettings.LocalOnly(key)) { continue; }
                if (value == "***") { continue; } // masked secret - never ours
                Store.Settings.Set(key, value);
                applied++;
            }
            // Saved once after all the values are set. A missing settings file returns 0 before
            // anything is saved.
            Store.Settings.Save();
            return applied;
        }

        // The item pictures: each is copied over and its cached image is dropped.
        static void CopyImages(string backupDir)
        {
            // Only top-level files are copied, and subfolders are ignored. Pictures here that the
            // backup lacks are kept.
            string from = Path.Combine(backupDir, "images");
            if (!Directory.Exists(from)) { return; }
            string to = Path.Combine(Store.DataDir, "images");
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
            {
                string name = Path.GetFileName(f);
                File.Copy(f, Path.Combine(to, name), true);
                Ui.ForgetProductImage(name);
            }
        }

        /// <summary>
        /// Overwrites the current file only when the backup has one; otherwise the current file is
        /// kept.
        /// </summary>
        static void Copy(string backupDir, string file)
        {
            string src = Path.Combine(backupDir, file);
            if (File.Exists(src)) { File.Copy(src, Path.Combine(Store.DataDir, file), true); }
        }

        // adds only what is not there - used for the held bills, so restoring
        // yesterday's backup does not overwrite bills the till is using now
        static void CopyMissing(string src, string dst)
        {
            // Recurses through subfolders, creating each, and copies a file only when no file of
            // that name exists at the destination.
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src))
            {
                string to = Path.Combine(dst, Path.GetFileName(f));
                if (!File.Exists(to)) { File.Copy(f, to, false); }
            }
            foreach (string d in Directory.GetDirectories(src))
            {
                CopyMissing(d, Path.Combine(dst, Path.GetFileName(d)));
            }
        }

        /// <summary>
        /// Overwrites files with the same name and keeps any extra files already at the
        /// destination.
        /// </summary>
        static void CopyDir(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src))
            {
                File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            }
            foreach (string d in Directory.GetDirectories(src))
            {
                CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
            }
        }
    }
}
