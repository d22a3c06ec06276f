/*
 * Keeps named text files in a "sync" folder under the data directory, turning slash-separated
 * names into Windows paths. Read, Write and Append share one instance lock. Write builds the whole
 * text in a ".tmp" file before it replaces or becomes the target, and List leaves those temporary
 * files out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalteRio
{
    public sealed class DesktopSyncFiles : ISyncFiles
    {
        public static string Root
        {
            get { return Path.Combine(Store.DataDir, "sync"); }
        }

        private readonly object _lock = new object();
        /// <summary>
        /// False means no byte-order mark is written.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        private static string PathOf(string name)
        {
            // For example, "history/a.txt" becomes Root\history\a.txt.
            return Path.Combine(Root, name.Replace('/', '\\'));
        }

        public string Read(string name)
        {
            var p = PathOf(name);
            // A missing file gives null, so callers can tell it apart from an empty one.
            lock (_lock) { return File.Exists(p) ? File.ReadAllText(p, Encoding.UTF8) : null; }
        }

        public void Write(string name, string text)
        {
            var p = PathOf(name);
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                // The target changes only after the full text is in the temporary file.
                var tmp = p + ".tmp";
                // Null text writes an empty file.
                File.WriteAllText(tmp, text ?? "", Utf8);
                if (File.Exists(p)) File.Replace(tmp, p, null);
                else File.Move(tmp, p);
            }
        }

        public void Append(string name, string text)
        {
            var p = PathOf(name);
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.AppendAllText(p, text ?? "", Utf8);
            }
        }

        public List<string> List(string folder)
        {
            var r = new List<string>();
            var dir = PathOf(folder);
            // A missing folder yields an empty list rather than an error.
            if (!Directory.Exists(dir)) return r;
            foreach (var f in Directory.GetFiles(dir))
            {
                var n = Path.GetFileName(f);
                if (n.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                r.Add(n);
            }
            return r;
        }
    }
}
