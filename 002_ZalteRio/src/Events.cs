using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The till's stamps: the till id, a strictly growing sequence and the ISO time.
    /// A stamp's sequence alone orders events; the ISO time is informational.
    ///
    /// till.txt holds the till id and the reserved sequence; a per-user mirror keeps
    /// a second copy of the high-water mark.
    /// The rule, always: never reuse a number, and never reprint an old number as new.
    /// </summary>
    public static class Events
    {
        static readonly object _lock = new object();
        static string _dir = ""; // the folder till.txt lives in; the guards reset if it changes

        /// <summary>Folder the till.txt mirror goes in; blank means the per-user default. Tests point it at a temp folder.</summary>
        public static string MirrorDir = "";

        /// <summary>How many sequence numbers one block covers.</summary>
        public const int Block = 1000;

        /// <summary>
        /// ISO 8601 with the UTC offset — local wall time, honest about the offset,
        /// parsed as a DateTime everywhere (never as a string). Kept for back-compat;
        /// new code stamps only through Iso() below.
        /// </summary>
        public const string IsoFormat = "yyyy-MM-dd'T'HH:mm:sszzz";

        static TillSequence _seq;

        static string FilePath { get { return Path.Combine(Store.DataDir, "till.txt"); } }

        public static string TillId { get { lock (_lock) { EnsureReady(); return _seq.Till; } } }

        /// <summary>
        /// Loads (and, first time on this machine, mints) the till id, then reconciles
        /// the sequence with the mirror so numbering never goes backwards.
        /// </summary>
        public static void Init(string machineCode)
        {
            lock (_lock)
            {
                _dir = Store.DataDir;
                TillSequence s = TillSequence.Load(
                    ReadFile(), machineCode, ReadMirror, NewId, NowIso);
                foreach (string w in s.Messages) Store.Log(w);
                _seq = s;
                Write();
            }
        }

        static string NewId()
        {
            return Ids.New();
        }

        static string NowIso()
        {
            return Iso(Host.Clock.NowOffset);
        }

        static void EnsureReady()
        {
            if (_seq != null && _dir == Store.DataDir) return;
            string code = "?";
            try { code = License.RequestCode(); } catch (Exception e) { Store.Log(e); }
            Init(code);
        }

        /// <summary>
        /// The next sequence. Strictly increasing per till — never reused, even
        /// across restarts, even after a crash: till.txt is the floor and every
        /// reservation is written durably BEFORE the first number from it is
        /// handed out, so a crash can only skip numbers, never repeat one.
        /// </summary>
        public static long NextSeq()
        {
            lock (_lock)
            {
                EnsureReady();
                bool reserve;
                long n = _seq.NextSeq(out reserve);
                if (reserve) Write(); // durable before the number ships
                return n;
            }
        }

        /// <summary>A stamp from this till for an event happening now.</summary>
        public static Stamp Take()
        {
            DateTimeOffset now;
            return Take(out now);
        }

        /// <summary>
        /// A stamp from this till for an event happening now — and the exact
        /// instant that stamp was read, so a caller keeping a local clock
        /// shares this one clock instead of reading its own right after.
        /// <paramref name="now"/> is the input the stamp was stamped with.
        /// </summary>
        public static Stamp Take(out DateTimeOffset now)
        {
            now = Host.Clock.NowOffset;
            return new Stamp { Till = TillId, Seq = NextSeq(), At = Iso(now) };
        }

        /// <summary>
        /// A stamp for an event at a known LOCAL wall time — history import, where
        /// the old row carries no timezone. The offset comes from the local zone;
        /// the sequence is ours.
        /// </summary>
        public static Stamp TakeAt(DateTime local)
        {
            return new Stamp
            {
                Till = TillId,
                Seq = NextSeq(),
                At = Stamps.IsoAt(local, TimeZoneInfo.Local),
            };
        }

        /// <summary>A stamp's display/report time: its ISO 8601 moved home.</summary>
        public static DateTime Local(DateTimeOffset at) { return Stamps.Local(at); }

        /// <summary>The canonical ISO 8601 text for a moment.</summary>
        public static string Iso(DateTimeOffset at) { return Stamps.Iso(at); }

        /// <summary>Parses a stamp (or legacy fixed-offset) ISO time.</summary>
        public static bool TryParseIso(string s, out DateTimeOffset at)
        {
            return Stamps.TryParseIso(s, out at);
        }

        // --- storage ------------------------------------------------------

        /// <summary>Reads till.txt into fields. Missing or unreadable → empty (generate).</summary>
        static Dictionary<string, string> ReadFile()
        {
            try
            {
                if (!File.Exists(FilePath)) return new Dictionary<string, string>();
                return TillSequence.ParseFile(File.ReadAllLines(FilePath, Encoding.UTF8));
            }
            catch (Exception e)
            {
                Store.Log("till identity: cannot read till.txt: " + e.Message);
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// till.txt and its mirror, both durably and each BEFORE its numbers are
        /// handed out.
        /// </summary>
        static void Write()
        {
            WriteDurable(FilePath, _seq.FileText());
            WriteMirror();
        }

        /// <summary>
        /// Write-then-rename with the data forced to disk, so the file is fully
        /// durable before the caller hands out numbers.
        /// </summary>
        public static void WriteDurable(string path, string content)
        {
            string tmp = path + ".tmp";
            byte[] b = new UTF8Encoding(false).GetBytes(content);
            using (FileStream s = new FileStream(tmp, FileMode.Create,
                FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { s.Write(b, 0, b.Length); s.Flush(true); }
            if (File.Exists(path))
            {
                try { File.Replace(tmp, path, null); return; }
                catch (Exception) { File.Delete(path); }
            }
            File.Move(tmp, path);
        }

        // --- mirror -------------------------------------------------------

        /// <summary>
        /// The sequence reservation also lives outside the data folder, as a small
        /// per-till file. Same machine only — it is the second place the till's
        /// high-water mark is kept, so one corrupted store cannot silently rewind it.
        /// </summary>
        static string MirrorFolder
        {
            get
            {
                if (!Fmt.IsBlank(MirrorDir)) return MirrorDir;
                return Path.Combine(Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), BrandPack.DataFolder), "tills");
            }
        }

        static long ReadMirror(string till)
        {
            try
            {
                string p = Path.Combine(MirrorFolder, till + ".seq");
                if (!File.Exists(p)) return 0;
                long n;
                return long.TryParse(File.ReadAllText(p).Trim(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out n) ? n : 0;
            }
            catch { return 0; }
        }

        static bool _mirrorFailed;

        static void WriteMirror()
        {
            // Failure is logged once, so a broken location cannot fill the log.
            try
            {
                Directory.CreateDirectory(MirrorFolder);
                WriteDurable(Path.Combine(MirrorFolder, _seq.Till + ".seq"),
                    _seq.Reserved.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                if (!_mirrorFailed)
                    Store.Log("till identity: cannot write the sequence mirror (" +
                              e.Message + "); till.txt alone guards the sequence");
                _mirrorFailed = true;
            }
        }
    }
}
