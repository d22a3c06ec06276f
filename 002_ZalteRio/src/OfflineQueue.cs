using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The cloud writes waiting for the line, kept in Data\queue.tsv in the order they were
    /// taken, each record protected at rest (DPAPI on a till). Alongside them the queue keeps
    /// the final numbers the server gave to provisional ones (for a week), so a receipt printed
    /// with a provisional number can still be found and voided. Commands the server refused for
    /// good move to Data\queue-failed.tsv, where they can be looked at and sent again.
    ///
    /// queue.tsv, one record a line:
    ///   Q &lt;tab&gt; base64(protected JSON of the command)
    ///   N &lt;tab&gt; provisional &lt;tab&gt; final number &lt;tab&gt; ISO moment it was learned
    /// queue-failed.tsv: F &lt;tab&gt; base64(protected JSON {command, code, reason, at}).
    /// Both are rewritten whole, durably, on every change, before the caller goes on.
    /// </summary>
    public sealed class OfflineQueue
    {
        public const string FileName = "queue.tsv";
        public const string FailedName = "queue-failed.tsv";
        /// <summary>How long a provisional number's final number is remembered.</summary>
        public const int FinalDays = 7;

        private readonly string _dir;
        private readonly IQueueProtector _protector;
        private readonly Action<string> _log;
        private readonly object _lock = new object();
        private readonly List<OfflineCommand> _pending = new List<OfflineCommand>();
        private readonly List<OfflineFailed> _failed = new List<OfflineFailed>();
        private readonly Dictionary<string, long> _finals = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _finalAt = new Dictionary<string, string>(StringComparer.Ordinal);

        public OfflineQueue(string dataDir, IQueueProtector protector, Action<string> log)
        {
            _dir = dataDir;
            _protector = protector ?? new PlainProtector();
            _log = log ?? delegate { };
        }

        private string QueuePath { get { return Path.Combine(_dir, FileName); } }
        private string FailedPath { get { return Path.Combine(_dir, FailedName); } }

        // ------------------------------------------------------------ reading

        /// <summary>Reads both files. A record that won't unprotect or parse is logged and kept
        /// aside in a ".bad" file rather than lost.</summary>
        public void Load()
        {
            lock (_lock)
            {
                _pending.Clear(); _failed.Clear(); _finals.Clear(); _finalAt.Clear();
                List<string> bad = new List<string>();
                if (File.Exists(QueuePath))
                {
                    foreach (string line in File.ReadAllLines(QueuePath, Encoding.UTF8))
                    {
                        if (line.Trim().Length == 0) continue;
                        string[] f = line.Split('\t');
                        if (f[0] == "Q" && f.Length >= 2)
                        {
                            OfflineCommand c = null;
                            try { c = OfflineCommand.FromJson(JsonText.Parse(Open(f[1]))); }
                            catch (Exception e) { _log("offline queue: a record won't read (" + e.Message + ")"); }
                            if (c != null) _pending.Add(c); else bad.Add(line);
                        }
                        else if (f[0] == "N" && f.Length >= 3)
                        {
                            long n;
                            if (long.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                            {
                                _finals[f[1]] = n;
                                _finalAt[f[1]] = f.Length > 3 ? f[3] : "";
                            }
                        }
                    }
                    _pending.Sort(delegate(OfflineCommand a, OfflineCommand b) { return a.Seq.CompareTo(b.Seq); });
                }
                if (File.Exists(FailedPath))
                {
                    foreach (string line in File.ReadAllLines(FailedPath, Encoding.UTF8))
                    {
                        string[] f = line.Split('\t');
                        if (f.Length < 2 || f[0] != "F") continue;
                        try
                        {
                            object o = JsonText.Parse(Open(f[1]));
                            OfflineCommand c = OfflineCommand.FromJson(JsonText.Get(o, "command"));
                            if (c == null) { bad.Add(line); continue; }
                            OfflineFailed x = new OfflineFailed();
                            x.Command = c;
                            x.Code = JsonText.Str(o, "code");
                            x.Reason = JsonText.Str(o, "reason");
                            x.At = JsonText.Str(o, "at");
                            _failed.Add(x);
                        }
                        catch (Exception e) { _log("offline queue: a failed record won't read (" + e.Message + ")"); bad.Add(line); }
                    }
                }
                if (bad.Count > 0)
                {
                    try { File.AppendAllText(QueuePath + ".bad", string.Join("\r\n", bad.ToArray()) + "\r\n", Encoding.UTF8); }
                    catch (Exception e) { _log("offline queue: " + e.Message); }
                }
            }
        }

        private string Open(string b64)
        {
            return Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(b64)));
        }

        private string Seal(string json)
        {
            return Convert.ToBase64String(_protector.Protect(Encoding.UTF8.GetBytes(json)));
        }

        // ------------------------------------------------------------ writing

        private void SaveQueue()
        {
            StringBuilder sb = new StringBuilder();
            foreach (OfflineCommand c in _pending) sb.Append("Q\t").Append(Seal(JsonText.Write(c.ToJson()))).Append("\r\n");
            DateTime cut = DateTime.UtcNow.AddDays(-FinalDays);
            List<string> old = new List<string>();
            foreach (KeyValuePair<string, long> kv in _finals)
            {
                string at;
                _finalAt.TryGetValue(kv.Key, out at);
                DateTimeOffset t;
                if (Stamps.TryParseIso(at, out t) && t.UtcDateTime < cut) { old.Add(kv.Key); continue; }
                sb.Append("N\t").Append(kv.Key).Append('\t').Append(kv.Value.ToString(CultureInfo.InvariantCulture))
                  .Append('\t').Append(at ?? "").Append("\r\n");
            }
            foreach (string k in old) { _finals.Remove(k); _finalAt.Remove(k); }
            Directory.CreateDirectory(_dir);
            Events.WriteDurable(QueuePath, sb.ToString());
        }

        private void SaveFailed()
        {
            StringBuilder sb = new StringBuilder();
            foreach (OfflineFailed f in _failed)
            {
                JsonObj o = JsonText.Obj().Set("command", f.Command.ToJson()).Set("code", f.Code ?? "")
                    .Set("reason", f.Reason ?? "").Set("at", f.At ?? "");
                sb.Append("F\t").Append(Seal(JsonText.Write(o))).Append("\r\n");
            }
            Directory.CreateDirectory(_dir);
            Events.WriteDurable(FailedPath, sb.ToString());
        }

        // ------------------------------------------------------------ what is waiting

        public int Count { get { lock (_lock) return _pending.Count; } }

        /// <summary>Waiting documents that print a receipt (sales, returns, voids).</summary>
        public int ReceiptsWaiting
        {
            get
            {
                lock (_lock)
                {
                    int n = 0;
                    foreach (OfflineCommand c in _pending) if (HasReceipt(c)) n++;
                    return n;
                }
            }
        }

        private static bool HasReceipt(OfflineCommand c)
        {
            return c.Kind == "sale" || c.Kind == "return" || c.Kind == "void";
        }

        /// <summary>The waiting commands in the order they go up (a copy).</summary>
        public List<OfflineCommand> Pending { get { lock (_lock) return new List<OfflineCommand>(_pending); } }

        /// <summary>The commands set aside (a copy).</summary>
        public List<OfflineFailed> Failed { get { lock (_lock) return new List<OfflineFailed>(_failed); } }

        /// <summary>The first waiting command, or null.</summary>
        public OfflineCommand First() { lock (_lock) return _pending.Count > 0 ? _pending[0] : null; }

        /// <summary>Adds a command at the end and writes the queue before returning, so nothing
        /// the till acted on can be lost in a crash. A key already waiting is not added twice.</summary>
        public void Enqueue(OfflineCommand cmd)
        {
            if (cmd == null) throw new ArgumentNullException("cmd");
            lock (_lock)
            {
                foreach (OfflineCommand c in _pending)
                    if (c.Key == cmd.Key) { _log("offline queue: " + cmd.Key + " is already waiting"); return; }
                _pending.Add(cmd);
                SaveQueue();
            }
        }

        /// <summary>The waiting command that carries this provisional number (a sale, a return, a
        /// customer made here), or null.</summary>
        public OfflineCommand FindByProvisional(string provisional)
        {
            if (string.IsNullOrEmpty(provisional)) return null;
            lock (_lock)
            {
                foreach (OfflineCommand c in _pending) if (c.Provisional == provisional) return c;
                return null;
            }
        }

        /// <summary>The final number the server gave a provisional one, once its document went up.</summary>
        public bool TryFinal(string provisional, out long no)
        {
            no = 0;
            if (string.IsNullOrEmpty(provisional)) return false;
            lock (_lock) return _finals.TryGetValue(provisional, out no) && no > 0;
        }

        /// <summary>Takes a waiting command out before it was sent (a sale voided while still
        /// queued). False when no command has that sequence.</summary>
        public bool Cancel(long seq, string at)
        {
            lock (_lock)
            {
                int i = _pending.FindIndex(delegate(OfflineCommand c) { return c.Seq == seq; });
                if (i < 0) return false;
                OfflineCommand gone = _pending[i];
                _pending.RemoveAt(i);
                SaveQueue();
                _log("offline queue: " + gone.Kind + " " + (gone.Provisional.Length > 0 ? gone.Provisional : gone.Key) + " cancelled at " + at);
                return true;
            }
        }

        /// <summary>Puts a set-aside command back among the waiting ones, in its place by
        /// sequence, with its failure count cleared. False when none has that sequence.</summary>
        public bool Retry(long seq, string at)
        {
            lock (_lock)
            {
                int i = _failed.FindIndex(delegate(OfflineFailed f) { return f.Command != null && f.Command.Seq == seq; });
                if (i < 0) return false;
                OfflineCommand c = _failed[i].Command;
                _failed.RemoveAt(i);
                c.Attempts = 0;
                int at_ = _pending.FindIndex(delegate(OfflineCommand x) { return x.Seq > c.Seq; });
                if (at_ < 0) _pending.Add(c); else _pending.Insert(at_, c);
                SaveQueue();
                SaveFailed();
                _log("offline queue: " + c.Kind + " " + c.Key + " back in the queue at " + at);
                return true;
            }
        }

        /// <summary>
        /// The receipts this till took that are still waiting, between two shop days (both
        /// included), each day read in the shop's zone. Newest last.
        /// </summary>
        public List<Sale> LocalReceipts(DateTime from, DateTime to, TimeZoneInfo zone)
        {
            List<Sale> list = new List<Sale>();
            TimeZoneInfo z = zone ?? TimeZoneInfo.Local;
            foreach (OfflineCommand c in Pending)
            {
                if (!HasReceipt(c)) continue;
                DateTimeOffset at;
                if (!Stamps.TryParseIso(c.At, out at)) continue;
                DateTime day = TimeZoneInfo.ConvertTime(at, z).Date;
                if (day < from.Date || day > to.Date) continue;
                Sale s = c.LocalReceipt();
                if (s == null) continue;
                if (s.ReceiptNo <= 0 && c.Provisional.Length > 0) s.Provisional = c.Provisional;
                s.Offline = true;
                list.Add(s);
            }
            return list;
        }

        // ------------------------------------------------------------ the replay's side

        /// <summary>The server stored a command: it leaves the queue, and a provisional number
        /// learns its final one.</summary>
        public void MarkDone(OfflineCommand cmd, long finalNo, string at)
        {
            lock (_lock)
            {
                _pending.RemoveAll(delegate(OfflineCommand c) { return c.Seq == cmd.Seq && c.Key == cmd.Key; });
                if (finalNo > 0 && !string.IsNullOrEmpty(cmd.Provisional) && cmd.Kind != "customer")
                {
                    _finals[cmd.Provisional] = finalNo;
                    _finalAt[cmd.Provisional] = at ?? "";
                }
                SaveQueue();
            }
        }

        /// <summary>A replay sent the command and got no answer: it may be stored.</summary>
        public void MarkUnanswered(OfflineCommand cmd)
        {
            lock (_lock)
            {
                foreach (OfflineCommand c in _pending)
                    if (c.Seq == cmd.Seq && c.Key == cmd.Key) { c.Unanswered = true; cmd.Unanswered = true; }
                SaveQueue();
            }
        }

        /// <summary>Counts one server-side failure; returns the count so far.</summary>
        public int NoteServerFailure(OfflineCommand cmd)
        {
            lock (_lock)
            {
                int n = ++cmd.Attempts;
                foreach (OfflineCommand c in _pending)
                    if (c.Seq == cmd.Seq && c.Key == cmd.Key && !ReferenceEquals(c, cmd)) c.Attempts = n;
                SaveQueue();
                return n;
            }
        }

        /// <summary>Moves a command to queue-failed.tsv with the server's code and reason, so
        /// the rest can go on.</summary>
        public void SetAside(OfflineCommand cmd, string code, string reason, string at)
        {
            lock (_lock)
            {
                _pending.RemoveAll(delegate(OfflineCommand c) { return c.Seq == cmd.Seq && c.Key == cmd.Key; });
                OfflineFailed f = new OfflineFailed();
                f.Command = cmd;
                f.Code = code ?? "";
                f.Reason = reason ?? "";
                f.At = at ?? "";
                _failed.Add(f);
                SaveQueue();
                SaveFailed();
            }
        }
    }
}
