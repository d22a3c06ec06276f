using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Files that survive a crash or a power cut:
    /// - Write puts the whole new content in "name.tmp", forces it to disk, then swaps it in, so
    ///   a reader sees either the old file or the new one, never half of one;
    /// - Append adds to the end with the data forced to disk; a line torn by an earlier cut is
    ///   closed first, so the next line never runs into it;
    /// - ReadAllLinesShared reads while another thread or program still has the file open;
    /// - RecoverInterrupted, at start, puts back a file whose swap was cut short (only its .tmp
    ///   is left) and drops the leftovers of writes that never finished.
    /// </summary>
    public static class DurableFiles
    {
        public const string TempSuffix = ".tmp";
        const string PartSuffix = ".part";
        // Every write goes through the same .tmp.part and .tmp names: two threads saving one file
        // at once take turns.
        static readonly object Writing = new object();

        public static void Write(string path, byte[] content)
        {
            lock (Writing) WriteNow(path, content);
        }

        static void WriteNow(string path, byte[] content)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string tmp = path + TempSuffix;
            string part = tmp + PartSuffix;
            byte[] b = content ?? new byte[0];
            // The content is written under a third name first and renamed to .tmp only once it
            // is on disk, so a .tmp is always complete.
            using (var s = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                s.Write(b, 0, b.Length);
                s.Flush(true);
            }
            if (File.Exists(tmp)) File.Delete(tmp);
            File.Move(part, tmp);
            if (File.Exists(path))
            {
                try { File.Replace(tmp, path, null); return; }
                catch (Exception)
                {
                    // Replace is not available everywhere (some file systems, some runtimes): the
                    // old file goes first. A cut between the two steps leaves only the .tmp,
                    // which RecoverInterrupted puts back at the next start.
                    File.Delete(path);
                }
            }
            File.Move(tmp, path);
        }

        /// <summary>Writes the text as UTF-8 without a byte order mark.</summary>
        public static void Write(string path, string text)
        {
            Write(path, new UTF8Encoding(false).GetBytes(text ?? ""));
        }

        /// <summary>Adds the text at the end of the file (UTF-8, created when missing).</summary>
        public static void Append(string path, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            byte[] b = new UTF8Encoding(false).GetBytes(text);
            using (var s = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.WriteThrough))
            {
                long len = s.Length;
                if (len > 0)
                {
                    // The last byte tells whether an earlier append was cut inside its line.
                    s.Seek(len - 1, SeekOrigin.Begin);
                    int last = s.ReadByte();
                    s.Seek(len, SeekOrigin.Begin);
                    if (last != '\n')
                    {
                        byte[] nl = { (byte)'\r', (byte)'\n' };
                        s.Write(nl, 0, nl.Length);
                    }
                }
                else s.Seek(0, SeekOrigin.Begin);
                s.Write(b, 0, b.Length);
                s.Flush(true);
            }
        }

        /// <summary>Every line of the file (a byte order mark is skipped), read without locking
        /// out writers; a missing file has no lines.</summary>
        public static string[] ReadAllLinesShared(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new string[0];
            var lines = new List<string>();
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(s, Encoding.UTF8, true))
            {
                string line;
                while ((line = r.ReadLine()) != null) lines.Add(line);
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Puts back files whose write was cut short, in one folder (not its subfolders), and
        /// gives the path of each file put back. A "name.tmp" is only ever complete (its content
        /// goes to disk under "name.tmp.part" first); one whose "name" is missing was cut between
        /// the old file going and the new one taking its place, so it becomes the file. A
        /// "name.tmp" beside an existing "name" was left by a write cut before the swap: the file
        /// still holds the last complete content, and the leftover goes.
        /// </summary>
        public static List<string> RecoverInterrupted(string dir)
        {
            var put = new List<string>();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return put;
            // A write cut while its content was still going to disk left only a .tmp.part.
            foreach (string part in Directory.GetFiles(dir, "*" + TempSuffix + PartSuffix))
            {
                try { File.Delete(part); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            foreach (string tmp in Directory.GetFiles(dir, "*" + TempSuffix))
            {
                if (!tmp.EndsWith(TempSuffix, StringComparison.OrdinalIgnoreCase)) continue;
                string target = tmp.Substring(0, tmp.Length - TempSuffix.Length);
                try
                {
                    if (!File.Exists(target))
                    {
                        File.Move(tmp, target);
                        put.Add(target);
                    }
                    else File.Delete(tmp);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return put;
        }
    }
}
