using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace ZalteRio
{
    /// <summary>
    /// A number counter kept in a folder of its own, one file per series ("J.seq" holds the last
    /// number issued). Taking a number locks the file, so two windows or two programs on the same
    /// data folder never get the same one. The counter never goes below the floor it is loaded
    /// with (the highest number the records already hold), so a lost or damaged counter file
    /// starts again above every number in use. Numbers are written "J-0012": the series, a dash,
    /// the number with at least the given digits.
    /// </summary>
    public sealed class TillSeries
    {
        private readonly string _path;
        private readonly string _series;
        private readonly int _digits;
        private readonly long _floor;
        private readonly Action<string> _log;

        private TillSeries(string path, string series, int digits, long floor, Action<string> log)
        {
            _path = path; _series = series; _digits = digits; _floor = floor; _log = log;
        }

        /// <summary>The counter of <paramref name="series"/> in <paramref name="dir"/>; nothing is
        /// read or written until <see cref="Next"/>.</summary>
        public static TillSeries Load(string dir, string series, int digits, long floor, Action<string> log)
        {
            string s = Clean(series);
            if (s.Length == 0) throw new ArgumentException("a number series needs a name", "series");
            if (string.IsNullOrEmpty(dir)) throw new ArgumentException("a number series needs a folder", "dir");
            return new TillSeries(Path.Combine(dir, s + ".seq"), s, Math.Max(1, Math.Min(12, digits)), Math.Max(0, floor), log);
        }

        /// <summary>The last number issued so far (the floor when none was); nothing is taken.</summary>
        public long Last
        {
            get
            {
                long n = 0;
                try
                {
                    if (File.Exists(_path)) n = Read(File.ReadAllText(_path, Encoding.UTF8));
                }
                catch (IOException) { }
                return Math.Max(n, _floor);
            }
        }

        /// <summary>Takes the next number: one above both the counter and the floor. Returns it
        /// written out ("J-0012").</summary>
        public string Next(out long seq)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var fs = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        var buf = new byte[(int)Math.Min(fs.Length, 256)];
                        int got = 0;
                        while (got < buf.Length)
                        {
                            int r = fs.Read(buf, got, buf.Length - got);
                            if (r <= 0) break;
                            got += r;
                        }
                        string text = Encoding.UTF8.GetString(buf, 0, got);
                        long stored = Read(text);
                        if (stored < 0)
                        {
                            // A damaged counter is started again from the records.
                            if (_log != null) _log("number series " + _series + ": the counter file could not be read; it starts again above " + _floor.ToString(CultureInfo.InvariantCulture));
                            stored = 0;
                        }
                        else if (stored < _floor && _log != null && got > 0)
                            _log("number series " + _series + ": the counter (" + stored.ToString(CultureInfo.InvariantCulture) + ") was behind the records; it goes on from " + _floor.ToString(CultureInfo.InvariantCulture));
                        seq = Math.Max(stored, _floor) + 1;
                        byte[] outb = Encoding.UTF8.GetBytes(seq.ToString(CultureInfo.InvariantCulture) + "\r\n");
                        fs.SetLength(0);
                        fs.Seek(0, SeekOrigin.Begin);
                        fs.Write(outb, 0, outb.Length);
                        fs.Flush(true);
                        return Text(_series, seq, _digits);
                    }
                }
                catch (IOException)
                {
                    // Another window holds the counter for a moment: wait and try again (about 5 s in all).
                    if (attempt >= 100) throw;
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>A number of a series as it is written: "J-0012" (series J, 12, 4 digits).</summary>
        public static string Text(string series, long seq, int digits)
        {
            string n = seq.ToString(CultureInfo.InvariantCulture);
            if (n.Length < digits) n = new string('0', digits - n.Length) + n;
            return Clean(series) + "-" + n;
        }

        /// <summary>Reads a number written by <see cref="Text"/>: its series and number; false
        /// when the text is not one.</summary>
        public static bool TryParse(string text, out string series, out long seq)
        {
            series = ""; seq = 0;
            string t = (text ?? "").Trim();
            int dash = t.LastIndexOf('-');
            if (dash <= 0 || dash == t.Length - 1) return false;
            string digits = t.Substring(dash + 1);
            foreach (char c in digits) if (c < '0' || c > '9') return false;
            if (!long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out seq)) return false;
            series = t.Substring(0, dash);
            return true;
        }

        // The stored last number; 0 for an empty file, -1 for one that does not hold a number.
        private static long Read(string text)
        {
            string t = (text ?? "").Trim();
            if (t.Length == 0) return 0;
            long n;
            return long.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : -1;
        }

        private static string Clean(string series)
        {
            var sb = new StringBuilder();
            foreach (char c in (series ?? "").Trim())
                if (char.IsLetterOrDigit(c) && c < 128) sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }
    }
}
