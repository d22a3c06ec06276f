/*
 * Finds old product lists and brings their products and pictures into this program's data. Detect
 * builds a list of root folders from fixed and removable drives, well-known user and system
 * folders and the app folder. It expands each root into folder-name variants and passes every
 * possible products.txt to Consider. Consider skips paths it has already seen and keeps what Probe
 * reports with at least one product. Analyze turns a chosen source into a LegacyPlan whose
 * CopyImage callback copies pictures without overwriting, and Apply hands that plan to
 * LegacyPlan.Apply.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZalteRio
{
    // Finds a legacy POS install (its products.txt) or a backup file and brings its products and pictures over.
    // Overlapping roots and their backups are deduplicated by full path.
    public static class LegacyImport
    {
        // Newest first.
        public static List<LegacySource> Detect()
        {
            var roots = new List<string>();
            try
            {
                // GetDrives can throw, and the empty catch below lets the special folders still be
                // searched; only fixed and removable drives count.
                foreach (var drive in DriveInfo.GetDrives())
                    if (drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable) roots.Add(drive.RootDirectory.FullName);
            }
            catch { }
            // A special folder can resolve to an empty string; the loop skips blank or missing
            // roots instead of failing.
            roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            roots.Add(Path.Combine(UserProfile(), "Downloads"));
            roots.Add(UserProfile());
            roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            roots.Add(ProgramFilesX86());
            roots.Add(Store.AppDir);
            // Each root is searched directly and under each of these folder names, together with
            // their bin and SolsaTec subfolders.
            var names = new[] { "SolsaTec", "SolsaTec", "RENDABEX POS", "RENDABEX-POS", "ZalteRio", "POS" };
            var found = new List<LegacySource>();
            // Holds lowercased full file paths for the whole search, so a file reached from two
            // roots or two name variants is probed once.
            var seen = new List<string>();
            foreach (var root in roots)
            {
                if (Fmt.IsBlank(root) || !Directory.Exists(root)) continue;
                var dirs = new List<string> { root };
                foreach (var n in names)
                {
                    var d = Path.Combine(root, n);
                    // For root C:\ and name POS this adds C:\POS, C:\POS\bin and C:\POS\SolsaTec.
                    dirs.Add(d); dirs.Add(Path.Combine(d, "bin")); dirs.Add(Path.Combine(d, "SolsaTec"));
                }
                foreach (var dir in dirs)
                {
                    Consider(found, seen, Path.Combine(dir, "products.txt"));
                    Consider(found, seen, Path.Combine(dir, "data", "products.txt"));
                    // Each immediate subfolder of a backups folder is checked for its own
                    // products.txt; an unreadable folder is skipped by the catch.
                    foreach (var backups in new[] { Path.Combine(dir, "backups"), Path.Combine(dir, "data", "backups") })
                    {
                        try
                        {
                            if (!Directory.Exists(backups)) continue;
                            foreach (var sub in Directory.GetDirectories(backups)) Consider(found, seen, Path.Combine(sub, "products.txt"));
                        }
                        catch { }
                    }
                }
            }
            // Sorted by descending last-write time, so the newest source comes first.
            found.Sort((x, y) => y.Modified.CompareTo(x.Modified));
            return found;
        }

        // Our own data folder is never offered as a legacy source.
        static void Consider(List<LegacySource> found, List<string> seen, string file)
        {
            try
            {
                var full = Path.GetFullPath(file);
                // The key is recorded before the existence check, so a missing path is not checked
                // again either.
                var key = full.ToLowerInvariant();
                if (seen.Contains(key)) return;
                seen.Add(key);
                if (!File.Exists(full)) return;
                // Only a products.txt whose parent folder is exactly Store.DataDir is excluded;
                // the comparison ignores case.
                if (string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(Store.DataDir), StringComparison.OrdinalIgnoreCase)) return;
                // Probe may return null or a source with zero products; neither is offered, and
                // any exception drops just this path.
                var src = Probe(full);
                if (src != null && src.Count > 0) found.Add(src);
            }
            catch { }
        }

        static string UserProfile()
        {
            // Falls back to the parent of the Documents folder, or "" when neither is known.
            var v = Environment.GetEnvironmentVariable("USERPROFILE");
            if (!Fmt.IsBlank(v)) return v;
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return Fmt.IsBlank(docs) ? "" : (Path.GetDirectoryName(docs) ?? "");
        }

        static string ProgramFilesX86()
        {
            // When the variable is absent this returns Program Files again, and the seen list
            // keeps the repeated root from probing files twice.
            var v = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            return !Fmt.IsBlank(v) ? v : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }

        // A products.txt, a folder holding one, or a backup file.
        public static LegacySource Probe(string pathOrFile)
        {
            string file = null;
            if (File.Exists(pathOrFile))
            {
                // A file with another name leads to a search for products.txt beside it, and
                // failing that it is tried as a backup file.
                file = string.Equals(Path.GetFileName(pathOrFile), "products.txt", StringComparison.OrdinalIgnoreCase)
                    ? pathOrFile : FindIn(Path.GetDirectoryName(pathOrFile));
                if (file == null) return FromBackupFile(pathOrFile);
            }
            else if (Directory.Exists(pathOrFile)) file = FindIn(pathOrFile);
            // Null for a path that is neither a file nor a folder, or a folder with no
            // products.txt in the three places FindIn checks.
            if (file == null) return null;
            var products = Store.ReadProductsFile(file);
            // Products stays null here, so Analyze rereads the file when a plan is built.
            return new LegacySource { File = Path.GetFullPath(file), Count = products.Count, Modified = File.GetLastWriteTime(file) };
        }

        static LegacySource FromBackupFile(string path)
        {
            try
            {
                // Files over 200 MiB (209,715,200 bytes) are rejected before ReadAllBytes loads
                // the whole file into memory.
                if (new FileInfo(path).Length > 200L * 1024 * 1024) return null;   // too big to be a backup
                var inspected = ImportFiles.Inspect(File.ReadAllBytes(path), Path.GetFileName(path));
                // Only a backup that yields at least one product counts; other importable kinds
                // return null.
                if (inspected.Kind != ImportFileKind.Backup || inspected.Products == null || inspected.Products.Count == 0) return null;
                return new LegacySource
                {
                    File = Path.GetFullPath(path),
                    Count = inspected.Products.Count,
                    Modified = File.GetLastWriteTime(path),
                    Products = inspected.Products,
                    Pictures = new Dictionary<string, byte[]>(inspected.Pictures, StringComparer.OrdinalIgnoreCase)
                };
            }
            catch (Exception ex) { Store.Log(ex); return null; }
        }

        // The reason a chosen file cannot be used as a legacy source.
        public static string WhyNot(string path)
        {
            try
            {
                // Checks run in order: a table whose header row is 0 gets the CSV-import hint,
                // then the importer's own message, otherwise the generic bad-file text.
                var inspected = ImportFiles.Inspect(File.ReadAllBytes(path), Path.GetFileName(path));
                if (inspected.Kind == ImportFileKind.Table && ImportFiles.HeaderRow(inspected.Table) == 0) return L.T("isn_use_csv_import");
                if (!inspected.CanImport) return inspected.Message(L.IsArabic);
            }
            catch (Exception ex) { Store.Log(ex); }
            return L.T("legacy_bad_file");
        }

        static string FindIn(string dir)
        {
            // Checked in this order, and the first file that exists wins.
            foreach (var candidate in new[] { Path.Combine(dir, "products.txt"), Path.Combine(dir, "data", "products.txt"), Path.Combine(dir, "bin", "data", "products.txt") })
                if (File.Exists(candidate)) return candidate;
            return null;
        }

        public static LegacyPlan Analyze(LegacySource src, bool prices, bool addNew, bool stock, bool hidden)
        {
            // Backup sources carry their products in memory; folder sources read products.txt from
            // disk.
            var plan = LegacyPlan.Analyze(src, src.Products ?? Store.ReadProductsFile(src.File), prices, addNew, stock, hidden);
            // The callback closes over this plan, so LegacyPlan code can copy pictures without
            // knowing the source kind.
            plan.CopyImage = image => CopyImage(plan, image);
            return plan;
        }

        public static void Apply(LegacyPlan plan) => LegacyPlan.Apply(plan);

        // Brings one picture into our images folder; an existing file is never overwritten.
        static string CopyImage(LegacyPlan plan, string image)
        {
            if (Fmt.IsBlank(image)) return "";
            try
            {
                if (plan.Source.Pictures != null)
                {
                    var name = image.Trim();
                    byte[] bytes;
                    // A name missing from the backup, or refused by SafeName, keeps its reference
                    // only if ProductFiles.HavePicture finds it, otherwise it becomes "".
                    if (!plan.Source.Pictures.TryGetValue(name, out bytes) || !BackupFile.SafeName(name.Replace('\\', '/')))
                        return ProductFiles.HavePicture(image) ? image : "";
                    // Forward slashes become backslashes, so a name such as a/b.jpg lands in a
                    // nested images folder that is created first.
                    var target = Path.Combine(Store.DataDir, "images", name.Replace('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // An existing picture is kept and the name is still returned, so repeating the
                    // import does not rewrite files.
                    if (!File.Exists(target)) File.WriteAllBytes(target, bytes);
                    return image;
                }
                var from = Path.Combine(plan.Source.Folder, "images");
                var source = Path.Combine(from, image);
                // Within rejects names such as ..\x.jpg that resolve outside the source images
                // folder.
                if (!Within(from, source) || !File.Exists(source)) return "";
                var dir = Path.Combine(Store.DataDir, "images");
                var to = Path.Combine(dir, image);
                if (!Within(dir, to)) return "";
                Directory.CreateDirectory(dir);
                if (!File.Exists(to)) File.Copy(source, to);
                return image;
            }
            catch (Exception ex) { Store.Log(ex); return ""; }
        }

        // True when path resolves to a location below dir.
        static bool Within(string dir, string path)
        {
            // The trailing separator makes C:\data\images2\a.jpg fail the check for
            // C:\data\images, since the prefix must end at a folder boundary.
            var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
