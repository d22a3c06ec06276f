using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Finds out what a file offered for a product import is: a backup (.pmbak / .zip with a
    /// products.txt and its pictures), the till's own products.txt, the list this program exports,
    /// any other table (CSV, TSV, text, a workbook) with a header row the mapping can read, an
    /// export of a cloud account, or a file of the program's that is no product list.
    /// </summary>
    public static class ImportFiles
    {
        /// <summary>A picture larger than this is left out of an archive's pictures.</summary>
        public const int MaxPictureBytes = 20 * 1024 * 1024;

        public static ImportFile Inspect(byte[] bytes, string fileName)
        {
            ImportFile f = new ImportFile { FileName = Path.GetFileName(fileName ?? "") };
            if (bytes == null || bytes.Length == 0) { f.Reason = "isn_empty"; return f; }
            string ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
            if (BackupFile.IsArchive(bytes))
            {
                if (IsWorkbook(bytes)) { f.Wrapper = "xlsx"; Workbook(f, bytes, fileName); }
                else Archive(f, bytes, ext == ".pmbak" ? "pmbak" : "zip");
                return f;
            }
            try
            {
                string text = ProductIO.ReadText(bytes);
                if (string.Equals(f.FileName, "products.txt", StringComparison.OrdinalIgnoreCase) || LooksOwn(text))
                {
                    FromProductsTxt(f, bytes, null, ImportFileKind.Own);
                    return f;
                }
                if (LooksSettings(text)) { f.Kind = ImportFileKind.NotProductList; f.Reason = "isn_not_list"; return f; }
                FromTable(f, ImpReader.Split(text, ImpReader.Delimiter(text), ImpLimits.Default));
            }
            catch (ImpFileException e) { f.Kind = ImportFileKind.None; f.Reason = e.Key == "imp_e_xls" ? "isn_xls" : "isn_unreadable"; }
            return f;
        }

        /// <summary>The 1-based number of the row that names the columns (one of the first ten:
        /// the first that names the product's name, or at least two known fields); 0 when none does.</summary>
        public static int HeaderRow(List<string[]> table)
        {
            if (table == null) return 0;
            for (int r = 0; r < table.Count && r < 10; r++)
            {
                if (table[r] == null || table[r].Length == 0) continue;
                bool name;
                int known = ProductIO.Known(table[r], out name);
                if ((name && known >= 1) || known >= 2) return r + 1;
            }
            return 0;
        }

        /// <summary>Fills <paramref name="role"/> from a products.txt: its products, the table
        /// they make, the pictures given, and the kind.</summary>
        public static void FromProductsTxt(ImportFile role, byte[] bytes, Dictionary<string, byte[]> pictures, ImportFileKind kind)
        {
            string text = ProductIO.ReadText(bytes);
            List<Product> products = Tsv.ParseProducts(text.Replace("\r\n", "\n").Split('\n'));
            role.Kind = kind;
            role.Products = products;
            role.Table = ProductIO.Table(products);
            if (pictures != null)
                foreach (KeyValuePair<string, byte[]> kv in pictures) role.Pictures[kv.Key] = kv.Value;
            role.Reason = products.Count == 0 ? "isn_empty" : "";
        }

        /// <summary>A table's rows: the rows above its header are dropped, the program's own
        /// export is known by its header.</summary>
        static void FromTable(ImportFile f, List<string[]> rows)
        {
            f.Kind = ImportFileKind.Table;
            while (rows.Count > 0 && ImpReader.IsBlank(rows[0])) rows.RemoveAt(0);
            if (rows.Count == 0) { f.Reason = "isn_empty"; return; }
            int h = HeaderRow(rows);
            if (h == 0) { f.Table = rows; f.Reason = "isn_use_csv_import"; return; }
            f.Table = rows.GetRange(h - 1, rows.Count - h + 1);
            string[] head = f.Table[0];
            bool name;
            ProductIO.Known(head, out name);
            if (!name) { f.Reason = "isn_no_name"; return; }
            if (f.Table.Count < 2) { f.Reason = "isn_empty"; return; }
            if (IsOwnList(head))
            {
                f.Kind = ImportFileKind.OwnList;
                ProductIO.Plan p = ProductIO.Build(f.Table, ProductIO.GuessMap(head));
                f.Products = new List<Product>();
                foreach (ProductIO.Row row in p.Rows) f.Products.Add(ProductIO.Make(row));
            }
        }

        /// <summary>The list this program writes: its header is made of the program's own keys,
        /// "id" and "name" first.</summary>
        static bool IsOwnList(string[] head)
        {
            if (head.Length < 3 || head[0].Trim() != "id" || head[1].Trim() != "name") return false;
            foreach (string h in head) if (h.Trim().Length > 0 && Array.IndexOf(ProductIO.Keys, h.Trim()) < 0) return false;
            return true;
        }

        /// <summary>A products.txt without its name: its header line, or tab lines of the till's
        /// own shape (an id, a name, and a price in the fourth field) and no header.</summary>
        static bool LooksOwn(string text)
        {
            int seen = 0, own = 0;
            foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.TrimStart('\uFEFF');
                if (line.Trim().Length == 0) continue;
                if (line.StartsWith("# id\tname\t", StringComparison.Ordinal)) return true;
                if (line.StartsWith("#", StringComparison.Ordinal)) continue;
                string[] f = line.Split('\t');
                decimal price;
                if (f.Length >= 10 && f[0].Trim().Length > 0 && f[1].Trim().Length > 0
                    && decimal.TryParse(f[3].Trim(), System.Globalization.NumberStyles.Number, Fmt.Inv, out price)) own++;
                else if (seen == 0 && f.Length >= 10) { bool n; if (ProductIO.Known(f, out n) > 0) return false; }
                if (++seen >= 20) break;
            }
            return seen > 0 && own == seen;
        }

        /// <summary>The settings file: most lines are key=value.</summary>
        static bool LooksSettings(string text)
        {
            int lines = 0, pairs = 0;
            foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                lines++;
                int eq = line.IndexOf('=');
                if (eq > 0 && line.IndexOf('\t') < 0 && line.IndexOf(',') < 0 || (eq > 0 && line.IndexOf('\t') > eq))
                {
                    bool key = true;
                    for (int i = 0; i < eq; i++) { char c = line[i]; if (!(char.IsLetterOrDigit(c) || c == '_')) { key = false; break; } }
                    if (key) pairs++;
                }
                if (lines >= 30) break;
            }
            return lines >= 3 && pairs * 10 >= lines * 8;
        }

        static bool IsWorkbook(byte[] bytes)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(bytes))
                using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Read))
                    foreach (ZipArchiveEntry e in z.Entries)
                        if (string.Equals(e.FullName.Replace('\\', '/'), "xl/workbook.xml", StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch (InvalidDataException) { }
            return false;
        }

        static void Workbook(ImportFile f, byte[] bytes, string fileName)
        {
            try
            {
                ImpBook book = ImpReader.Read(bytes, fileName, null);
                // The first sheet that has a header row, else the first that has rows.
                ImpSheet pick = null;
                foreach (ImpSheet s in book.Sheets) if (HeaderRow(s.Rows) > 0) { pick = s; break; }
                if (pick == null) foreach (ImpSheet s in book.Sheets) if (s.Rows.Count > 0) { pick = s; break; }
                if (pick == null) { f.Kind = ImportFileKind.Table; f.Reason = "isn_empty"; return; }
                FromTable(f, new List<string[]>(pick.Rows));
            }
            catch (ImpFileException) { f.Kind = ImportFileKind.None; f.Reason = "isn_unreadable"; }
        }

        /// <summary>A zip or .pmbak: a backup with its product list and pictures, a cloud
        /// export, or a zip holding one table file.</summary>
        static void Archive(ImportFile f, byte[] bytes, string wrapper)
        {
            f.Wrapper = wrapper;
            try
            {
                using (MemoryStream ms = new MemoryStream(bytes))
                using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    List<KeyValuePair<string, ZipArchiveEntry>> files = BackupFile.Entries(z);
                    Dictionary<string, ZipArchiveEntry> byName = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, ZipArchiveEntry> e in files) byName[e.Key] = e.Value;
                    Dictionary<string, byte[]> pictures = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, ZipArchiveEntry> e in files)
                        if (e.Key.StartsWith("images/", StringComparison.OrdinalIgnoreCase) && e.Value.Length > 0 && e.Value.Length < MaxPictureBytes)
                            pictures[e.Key.Substring("images/".Length)] = Bytes(e.Value);
                    ZipArchiveEntry list;
                    if (byName.TryGetValue("products.txt", out list))
                    {
                        FromProductsTxt(f, Bytes(list), pictures, ImportFileKind.Backup);
                        return;
                    }
                    if (IsCloudExport(byName)) { f.Kind = ImportFileKind.NoOCloud; f.Reason = "isn_cloud"; return; }
                    if (BackupFile.HoldsBackup(byName.Keys)) { f.Kind = ImportFileKind.Backup; f.Reason = "isn_backup_empty"; return; }
                    // A zip holding one table file: that file, with the archive's pictures.
                    ZipArchiveEntry table = null;
                    int tables = 0;
                    foreach (KeyValuePair<string, ZipArchiveEntry> e in files)
                    {
                        string x = Path.GetExtension(e.Key).ToLowerInvariant();
                        if (e.Key.IndexOf('/') < 0 && (x == ".csv" || x == ".tsv" || x == ".txt" || x == ".xlsx")) { table = e.Value; tables++; }
                    }
                    if (tables != 1) { f.Kind = ImportFileKind.NotProductList; f.Reason = "isn_not_list"; return; }
                    byte[] inner = Bytes(table);
                    if (BackupFile.IsArchive(inner))
                    {
                        if (!IsWorkbook(inner)) { f.Kind = ImportFileKind.NotProductList; f.Reason = "isn_not_list"; return; }
                        Workbook(f, inner, table.Name);
                    }
                    else
                    {
                        ImportFile one = Inspect(inner, table.Name);
                        f.Kind = one.Kind; f.Table = one.Table; f.Products = one.Products; f.Reason = one.Reason;
                    }
                    foreach (KeyValuePair<string, byte[]> kv in pictures) f.Pictures[kv.Key] = kv.Value;
                }
            }
            catch (BackupFileException) { f.Kind = ImportFileKind.None; f.Reason = "isn_bad_archive"; }
            catch (InvalidDataException) { f.Kind = ImportFileKind.None; f.Reason = "isn_bad_archive"; }
        }

        static bool IsCloudExport(Dictionary<string, ZipArchiveEntry> byName)
        {
            ZipArchiveEntry e;
            if (byName.TryGetValue("backup.info", out e))
            {
                string first = new StreamReader(e.Open(), Encoding.UTF8).ReadLine() ?? "";
                if (first.TrimStart('\uFEFF').Trim() == Backup.CloudExportLine) return true;
            }
            if (byName.TryGetValue("bundle.info", out e))
                using (StreamReader r = new StreamReader(e.Open(), Encoding.UTF8))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        string[] kv = line.Split('\t');
                        if (kv.Length >= 2 && kv[0].Trim() == "version" && kv[1].Trim().StartsWith("cloud", StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            return false;
        }

        static byte[] Bytes(ZipArchiveEntry e)
        {
            using (Stream s = e.Open())
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
