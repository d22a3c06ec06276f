using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The till events file (till-events.tsv): events are only appended; a side file
    /// (till-events.tsv.sent) holds how many event lines have been sent up, so a push that
    /// fails sends the same rows again and a push that worked never does.
    /// </summary>
    public sealed class TillEventLog
    {
        readonly string _path;
        readonly object _lock = new object();

        public TillEventLog(string path) { _path = path; }

        string SentPath { get { return _path + ".sent"; } }

        public void Append(TillEvent e)
        {
            if (e == null) return;
            lock (_lock)
            {
                bool fresh = !File.Exists(_path);
                DurableFiles.Append(_path, (fresh ? TillEvent.Header : "") + e.Line());
            }
        }

        /// <summary>The event lines of the file, in order (comments and blanks left out;
        /// a damaged line stays in as null so the positions keep counting).</summary>
        List<TillEvent> Rows()
        {
            var rows = new List<TillEvent>();
            foreach (string line in DurableFiles.ReadAllLinesShared(_path))
            {
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal)) continue;
                rows.Add(TillEvent.Parse(line));
            }
            return rows;
        }

        /// <summary>Every readable event, oldest first.</summary>
        public List<TillEvent> All()
        {
            lock (_lock)
            {
                var list = new List<TillEvent>();
                foreach (TillEvent e in Rows()) if (e != null) list.Add(e);
                return list;
            }
        }

        /// <summary>How many event lines have been sent.</summary>
        public int SentCount()
        {
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(SentPath)) return 0;
                    int n;
                    return int.TryParse(File.ReadAllText(SentPath, Encoding.UTF8).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : 0;
                }
                catch (IOException) { return 0; }
            }
        }

        /// <summary>Up to <paramref name="max"/> readable events after the sent mark;
        /// <paramref name="upTo"/> is the line count the mark moves to once they are sent
        /// (damaged lines in between are passed over).</summary>
        public List<TillEvent> Unsent(int max, out int upTo)
        {
            lock (_lock)
            {
                int sent = SentCount();
                List<TillEvent> rows = Rows();
                var batch = new List<TillEvent>();
                int i = Math.Min(sent, rows.Count);
                for (; i < rows.Count && batch.Count < Math.Max(1, max); i++)
                    if (rows[i] != null) batch.Add(rows[i]);
                upTo = Math.Max(sent, i);
                return batch;
            }
        }

        /// <summary>Moves the sent mark (never back).</summary>
        public void MarkSent(int upTo)
        {
            lock (_lock)
            {
                if (upTo <= SentCount()) return;
                DurableFiles.Write(SentPath, new UTF8Encoding(false).GetBytes(upTo.ToString(CultureInfo.InvariantCulture)));
            }
        }
    }
}
