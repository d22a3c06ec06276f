using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The hash list a backup carries (backup.manifest): every file of the backup with its size
    /// and its SHA-256, so a copy that was cut short, changed or damaged is found before it is
    /// restored. The text is UTF-8, CR LF; a first line "# backup manifest 1", then one line per
    /// file: the lower-case hex SHA-256, a tab, the size in bytes, a tab, and the path inside the
    /// backup with '/' between folders. The manifest does not list itself.
    /// </summary>
    public static class BackupManifest
    {
        public const string FileName = "backup.manifest";
        const string Head = "# backup manifest 1";

        /// <summary>One file of the backup.</summary>
        public class Entry
        {
            public string Path = "";
            public string Sha256 = "";
            public long Size;
        }

        public static string Text(List<Entry> entries)
        {
            StringBuilder sb = new StringBuilder(Head).Append("\r\n");
            if (entries != null)
                foreach (Entry e in entries)
                {
                    if (e == null || Fmt.IsBlank(e.Path)) continue;
                    sb.Append((e.Sha256 ?? "").ToLowerInvariant()).Append('\t')
                      .Append(e.Size.ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(e.Path.Replace('\\', '/').Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')).Append("\r\n");
                }
            return sb.ToString();
        }

        /// <summary>The entries of a manifest text; null when the text is not a manifest.</summary>
        public static List<Entry> Parse(string text)
        {
            if (text == null) return null;
            string[] lines = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0 || lines[0].Trim() != Head) return null;
            List<Entry> list = new List<Entry>();
            for (int i = 1; i < lines.Length; i++)
            {
                string ln = lines[i];
                if (ln.Trim().Length == 0) continue;
                string[] f = ln.Split(new[] { '\t' }, 3);
                long size;
                if (f.Length < 3 || f[0].Length != 64 || !long.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out size)
                    || f[2].Length == 0) return null;
                list.Add(new Entry { Sha256 = f[0].ToLowerInvariant(), Size = size, Path = f[2] });
            }
            return list;
        }

        /// <summary>The lower-case hex SHA-256 of what the stream holds from where it stands.</summary>
        public static string Hash(Stream s)
        {
            using (SHA256 sha = SHA256.Create()) return TillSigning.Hex(sha.ComputeHash(s));
        }

        public static string HashFile(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return Hash(fs);
        }

        /// <summary>
        /// Checks a backup folder against its manifest: every file listed must be there, with its
        /// size and hash. Returns "" when all is well, else what is wrong: the path of the first
        /// file that fails, or with <paramref name="all"/> every such path (comma separated, at
        /// most ten named). A missing or unreadable manifest is itself the fault.
        /// </summary>
        public static string Check(string dir, bool all)
        {
            string mf = System.IO.Path.Combine(dir ?? "", FileName);
            List<Entry> entries;
            try { entries = File.Exists(mf) ? Parse(File.ReadAllText(mf, Encoding.UTF8)) : null; }
            catch (Exception) { entries = null; }
            if (entries == null) return FileName;
            List<string> bad = new List<string>();
            foreach (Entry e in entries)
            {
                if (!Good(dir, e)) { bad.Add(e.Path); if (!all) break; }
            }
            if (bad.Count == 0) return "";
            if (bad.Count > 10) return string.Join(", ", bad.GetRange(0, 10).ToArray()) + " (+" + (bad.Count - 10).ToString(CultureInfo.InvariantCulture) + ")";
            return string.Join(", ", bad.ToArray());
        }

        static bool Good(string dir, Entry e)
        {
            try
            {
                // A path that climbs out of the backup is never read.
                if (!BackupFile.SafeName(e.Path)) return false;
                string p = System.IO.Path.Combine(dir, e.Path.Replace('/', System.IO.Path.DirectorySeparatorChar));
                FileInfo fi = new FileInfo(p);
                if (!fi.Exists || fi.Length != e.Size) return false;
                return string.Equals(HashFile(p), e.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }
    }
}
