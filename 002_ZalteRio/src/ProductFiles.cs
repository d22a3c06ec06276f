using System;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>Reads, builds and writes a product list as a file (products.txt).</summary>
    public static class ProductFiles
    {
        /// <summary>Reads a product list file.</summary>
        public static ProductIO.Plan Read(string path)
        {
            return ProductIO.Read(File.ReadAllBytes(path), Path.GetFileName(path));
        }

        /// <summary>Reads a product list file as text.</summary>
        public static string ReadText(string path)
        {
            return ProductIO.ReadText(File.ReadAllBytes(path));
        }

        /// <summary>Writes the company's own list to a file (xlsx and json go through the format converter; anything else is products.txt text).</summary>
        public static void Export(string path)
        {
            var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            if (ext != "xlsx" && ext != "json")
            { File.WriteAllText(path, ProductIO.ExportText(), Encoding.UTF8); return; }
            File.WriteAllBytes(path, CsvFormatExport.Convert(System.Text.Encoding.UTF8.GetBytes(ProductIO.ExportText()), Path.GetFileName(path), ext, L.IsRtl));
        }

        /// <summary>
        /// Inspects a file before import. A file that cannot be imported as it is (but is not
        /// rejected outright) is replaced by a products.txt found in its folder or a parent
        /// folder, together with the pictures of that folder; the company's own list gets the
        /// pictures of its own folder. Pictures already present are left out when asking first.
        /// </summary>
        public static ImportFile Inspect(string path)
        {
            var file = ImportFiles.Inspect(File.ReadAllBytes(path), Path.GetFileName(path));
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            // Only a list that cannot be imported as it is gets replaced; NotProductList and
            // NoOCloud files are rejected outright and keep their own result.
            if (!file.CanImport && file.Kind != ImportFileKind.NotProductList && file.Kind != ImportFileKind.NoOCloud)
            {
                string sibling = SiblingProducts(dir);
                if (sibling != null)
                {
                    var role = new ImportFile { FileName = file.FileName, Wrapper = "folder" };
                    ImportFiles.FromProductsTxt(role, File.ReadAllBytes(sibling), null, ImportFileKind.Own);
                    // The folder list replaces the inspected file only if it can itself be
                    // imported; otherwise the original result is returned unchanged.
                    if (role.CanImport) { AddFolderPictures(role, Path.GetDirectoryName(sibling)); file = role; }
                }
            }
            else if (file.Kind == ImportFileKind.OwnList) AddFolderPictures(file, dir);
            // Asking first leaves out pictures already in the images folder, as HavePicture
            // reports them.
            if (file.AskFirst) file.KeepKnownPictures(HavePicture);
            return file;
        }

        /// <summary>The products.txt of the given folder or one of its two parent folders, other than the data folder (otherwise null).</summary>
        private static string SiblingProducts(string dir)
        {
            // Checks the folder itself and at most two parents (up = 0, 1, 2), stopping early when
            // the root has no parent.
            for (int up = 0; up < 3 && !Fmt.IsBlank(dir); dir = Path.GetDirectoryName(dir), up++)
            {
                string p = Path.Combine(dir, "products.txt");
                // The data folder's own products.txt is never offered, since that is the till's
                // current list rather than a separate file to import.
                if (File.Exists(p) && !Same(dir, Store.DataDir)) return p;
            }
            return null;
        }

        private static bool Same(string a, string b)
        {
            // Trailing backslashes are trimmed so "C:\Data\" and "C:\Data" compare equal; a path
            // that cannot be resolved counts as different.
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>Adds the pictures the price list names that a folder holds under its "images" sub-folder, by file path relative to it; the data-folder copy is the POS save location and left to the import/paste save.</summary>
        private static void AddFolderPictures(ImportFile f, string dir)
        {
            if (f.Products == null || Fmt.IsBlank(dir) || Same(dir, Store.DataDir)) return;
            string images = Path.Combine(dir, "images");
            if (!Directory.Exists(images)) return;
            foreach (Product p in f.Products)
                if (!Fmt.IsBlank(p.Image) && !f.Pictures.ContainsKey(p.Image.Trim()))
                {
                    try
                    {
                        string src = Path.Combine(images, p.Image.Trim().Replace('/', '\\'));
                        // Inside keeps a name such as "..\x" from reaching files outside the
                        // images folder, since the name comes from the list itself. Pictures of 20
                        // MB or more are skipped.
                        if (Inside(images, src) && File.Exists(src) && new FileInfo(src).Length < 20 * 1024 * 1024)
                            f.Pictures[p.Image.Trim()] = File.ReadAllBytes(src);
                    }
                    catch (Exception e) { Store.Log(e); }
                }
        }

        private static bool Inside(string baseDir, string path)
        {
            // The trailing separator stops a sibling such as "images2" from passing as inside
            // "images".
            string b = Path.GetFullPath(baseDir).TrimEnd('\\') + "\\";
            return Path.GetFullPath(path).StartsWith(b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The folder in the data folder that holds the product pictures.</summary>
        public static string ImagesDir { get { return Path.Combine(Store.DataDir, "images"); } }

        /// <summary>Whether a picture file the list names is already in the pictures folder.</summary>
        public static bool HavePicture(string name)
        {
            try { return !Fmt.IsBlank(name) && File.Exists(Path.Combine(ImagesDir, name.Trim().Replace('/', '\\'))); }
            catch { return false; }
        }

        /// <summary>Saves the new or replaced pictures next to products.txt; returns how many were saved.</summary>
        public static int SavePictures(ProductIO.Plan plan)
        {
            ImportFile file = plan.File;
            if (file == null || file.Pictures.Count == 0) return 0;
            int saved = 0;
            foreach (ProductIO.Row row in plan.Rows)
                if (row.Has("image"))
                {
                    string name = row.Get("image").Trim(); byte[] bytes;
                    // Existing pictures are never overwritten, and only names that
                    // BackupFile.SafeName accepts in forward-slash form are written.
                    if (file.Pictures.TryGetValue(name, out bytes) && !HavePicture(name) && BackupFile.SafeName(name.Replace('\\', '/')))
                    {
                        try
                        {
                            string dst = Path.Combine(ProductFiles.ImagesDir, name.Replace('/', '\\'));
                            // Names may contain sub-folders, so the target folder is created
                            // before writing.
                            Directory.CreateDirectory(Path.GetDirectoryName(dst));
                            File.WriteAllBytes(dst, bytes); saved++;
                        }
                        catch (Exception e) { Store.Log(e); }
                    }
                }
            return saved;
        }
    }
}
