using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>The main till's register of holds (link-holds.tsv). A linked till asks to
    /// hold customer credit or points for a sale before it commits it; a granted hold counts
    /// against the customer until the ledger line of its receipt is booked (settled) or the
    /// asking till gives it up (released). A hold whose receipt does not come is listed for a
    /// manager; after a restore of the main till, the settled holds whose ledger lines the
    /// backup lacks count again (re-armed) and new holds wait (frozen) until the tills have
    /// reconciled.</summary>
    public sealed class LinkHoldBook
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>A hold still open after this many minutes is late.</summary>
        public const int GraceMinutes = 15;
        /// <summary>Closed holds are kept this long, then dropped from the file.</summary>
        const int KeepDays = 45;

        sealed class Row
        {
            public LinkHold Hold;
            public string Reason = "";
            public bool Override;
            public DateTime ChangedUtc;
        }

        readonly string _path;
        readonly object _lock = new object();
        readonly List<Row> _rows = new List<Row>();
        string _frozen = "";

        public LinkHoldBook(string path)
        {
            _path = path;
            Load();
        }

        /// <summary>The restore holds wait for; "" when not frozen.</summary>
        public string Frozen { get { lock (_lock) return _frozen; } }

        /// <summary>A hold id as a sale key can be: 1 to 80 letters, digits and - _ . : | #.</summary>
        public static bool ValidId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 80) return false;
            foreach (char c in id)
                if (!(char.IsLetterOrDigit(c) && c < 128) && "-_.:|#".IndexOf(c) < 0) return false;
            return true;
        }

        /// <summary>The till part of a sale key ("&lt;till&gt;:&lt;seq&gt;").</summary>
        static string TillOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            int at = id.LastIndexOf(':');
            return at > 0 ? id.Substring(0, at) : "";
        }

        Row FindRow(string id, string kind)
        {
            foreach (Row r in _rows)
                if (r.Hold.Id == id && (kind == null || r.Hold.Kind == kind)) return r;
            return null;
        }

        /// <summary>One ask. A frozen book refuses ("restore"); the same id asked again gets
        /// its first answer repeated; otherwise <paramref name="decide"/> is given what the
        /// customer's other open holds of this kind keep, and a hold is opened when it allows.</summary>
        public HoldReply Ask(string kind, string id, string customer, long amount, string from, string by, bool goOn,
                             DateTime nowUtc, Func<long, HoldReply> decide)
        {
            lock (_lock)
            {
                if (_frozen.Length > 0)
                    return Refused(kind, id, amount, "restore", "");
                if (!ValidId(id))
                    return Refused(kind, id, amount, "bad_id", "the hold id is not a sale key");
                Row have = FindRow(id, kind);
                if (have != null && have.Hold.State != "released")
                {
                    HoldReply again = new HoldReply();
                    again.Kind = kind;
                    again.Id = id;
                    again.Amount = have.Hold.Amount;
                    again.Allowed = true;
                    again.Override = have.Override;
                    again.Verdict = have.Override ? "warn" : "ok";
                    again.Repeat = true;
                    return again;
                }
                long held = 0;
                foreach (Row r in _rows)
                    if (r.Hold.State == "held" && r.Hold.Kind == kind && r.Hold.Customer == customer && r.Hold.Id != id)
                        held += r.Hold.Amount;
                HoldReply reply = decide != null ? decide(held) : null;
                if (reply == null) reply = Refused(kind, id, amount, "error", "no verdict");
                reply.Kind = kind;
                reply.Id = id;
                reply.Amount = amount;
                if (!reply.Allowed) return reply;

                Row row = have ?? new Row { Hold = new LinkHold() };
                LinkHold h = row.Hold;
                h.Id = id;
                h.Kind = kind;
                h.Customer = customer ?? "";
                h.Amount = amount;
                h.From = from ?? "";
                h.By = by ?? "";
                h.State = "held";
                h.StampTill = TillOf(id);
                h.CreatedUtc = nowUtc;
                h.ReleasedBy = "";
                h.Rearmed = false;
                row.Override = reply.Override;
                row.Reason = "";
                row.ChangedUtc = nowUtc;
                if (have == null) _rows.Add(row);
                Save(nowUtc);
                return reply;
            }
        }

        static HoldReply Refused(string kind, string id, long amount, string verdict, string error)
        {
            HoldReply r = new HoldReply();
            r.Kind = kind ?? "";
            r.Id = id ?? "";
            r.Amount = amount;
            r.Allowed = false;
            r.Verdict = verdict;
            r.Error = error ?? "";
            return r;
        }

        /// <summary>The hold of a sale key (either kind), as it stands; null when none.</summary>
        public LinkHold Find(string id)
        {
            lock (_lock)
            {
                Row r = FindRow(id, null);
                return r == null ? null : r.Hold;
            }
        }

        /// <summary>The receipt of a sale key was written: its holds learn the number (a hold
        /// released before its receipt came is then listed for a manager).</summary>
        public void NoteReceipt(string id, int receipt)
        {
            lock (_lock)
            {
                bool changed = false;
                foreach (Row r in _rows)
                {
                    if (r.Hold.Id != id || r.Hold.Receipt == receipt) continue;
                    r.Hold.Receipt = receipt;
                    r.ChangedUtc = DateTime.UtcNow;
                    changed = true;
                }
                if (changed) Save(DateTime.UtcNow);
            }
        }

        /// <summary>The ledger line (CHARGE or REDEEM) of a receipt was booked: the matching
        /// hold stops counting.</summary>
        public void Settle(string kind, string stampTill, int receipt, DateTime nowUtc)
        {
            lock (_lock)
            {
                bool changed = false;
                foreach (Row r in _rows)
                {
                    LinkHold h = r.Hold;
                    if (h.Kind != kind || h.Receipt != receipt || receipt <= 0) continue;
                    if (h.StampTill.Length > 0 && !string.IsNullOrEmpty(stampTill) && h.StampTill != stampTill) continue;
                    if (h.State == "settled") continue;
                    h.State = "settled";
                    h.Rearmed = false;
                    r.ChangedUtc = nowUtc;
                    changed = true;
                }
                if (changed) Save(nowUtc);
            }
        }

        /// <summary>Gives up a hold: "released"; "receipt" when its receipt is here already (it
        /// is kept until its ledger line is booked); "settled" when it was booked already;
        /// "none" when there is no open hold with that id.</summary>
        public string Release(string id, DateTime nowUtc, string by, string reason, bool manager, string from)
        {
            lock (_lock)
            {
                string result = "none";
                bool changed = false;
                foreach (Row r in _rows)
                {
                    LinkHold h = r.Hold;
                    if (h.Id != id) continue;
                    if (h.State == "settled") { if (result == "none") result = "settled"; continue; }
                    if (h.State != "held") continue;
                    if (h.Receipt > 0) { result = "receipt"; continue; }
                    // A till may give up only the holds it asked for itself.
                    if (!manager && !string.IsNullOrEmpty(from) && h.From.Length > 0 && h.From != from) continue;
                    h.State = "released";
                    h.Rearmed = false;
                    h.ReleasedBy = manager ? (by ?? "") : "till " + (from ?? "");
                    r.Reason = reason ?? "";
                    r.ChangedUtc = nowUtc;
                    changed = true;
                    if (result != "receipt") result = "released";
                }
                if (changed) Save(nowUtc);
                return result;
            }
        }

        /// <summary>What a manager should look at: open holds overdue (no receipt after the
        /// grace time) or re-armed by a restore, and holds released before their receipt came.</summary>
        public List<LinkHold> Exceptions(DateTime nowUtc)
        {
            lock (_lock)
            {
                List<LinkHold> list = new List<LinkHold>();
                foreach (Row r in _rows)
                {
                    LinkHold h = r.Hold;
                    int over = (int)Math.Floor((nowUtc - h.CreatedUtc).TotalMinutes) - GraceMinutes;
                    h.Late = h.State == "held" && h.Receipt <= 0 && over > 0 ? over : 0;
                    if (h.State == "held" && (h.Late > 0 || h.Rearmed)) list.Add(h);
                    else if (h.State == "released" && h.Receipt > 0) list.Add(h);
                }
                list.Sort((a, b) => a.CreatedUtc.CompareTo(b.CreatedUtc));
                return list;
            }
        }

        /// <summary>After a restore: every settled hold whose ledger line <paramref name="booked"/>
        /// (kind, stamp till, receipt) does not find counts again; returns those.</summary>
        public List<LinkHold> Rearm(Func<string, string, int, bool> booked, DateTime nowUtc)
        {
            lock (_lock)
            {
                List<LinkHold> list = new List<LinkHold>();
                foreach (Row r in _rows)
                {
                    LinkHold h = r.Hold;
                    if (h.State != "settled" || h.Receipt <= 0) continue;
                    if (booked != null && booked(h.Kind, h.StampTill, h.Receipt)) continue;
                    h.State = "held";
                    h.Rearmed = true;
                    r.ChangedUtc = nowUtc;
                    list.Add(h);
                }
                if (list.Count > 0) Save(nowUtc);
                return list;
            }
        }

        /// <summary>New holds wait for the restore <paramref name="id"/>.</summary>
        public void Freeze(string id, DateTime nowUtc)
        {
            lock (_lock)
            {
                _frozen = (id ?? "").Trim();
                Save(nowUtc);
            }
        }

        /// <summary>Ends the wait for the restore; false when the book waits for another one
        /// (or none).</summary>
        public bool Thaw(string id, string by, string reason, DateTime nowUtc)
        {
            lock (_lock)
            {
                if (_frozen.Length == 0 || _frozen != (id ?? "").Trim()) return false;
                _frozen = "";
                Save(nowUtc);
                return true;
            }
        }

        #region The file

        static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }
        static string Utc(DateTime t) { return t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv); }

        static DateTime ReadUtc(string s)
        {
            DateTime t;
            return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd'T'HH:mm:ss'Z'", Inv,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t) ? t : DateTime.MinValue;
        }

        void Load()
        {
            _rows.Clear();
            _frozen = "";
            if (string.IsNullOrEmpty(_path) || !File.Exists(_path)) return;
            foreach (string raw in DurableFiles.ReadAllLinesShared(_path))
            {
                string ln = (raw ?? "").TrimStart('\uFEFF');
                if (ln.Length == 0 || ln.StartsWith("#")) continue;
                string[] f = ln.Split('\t');
                if (f[0] == "F") { _frozen = f.Length > 1 ? f[1].Trim() : ""; continue; }
                if (f[0] != "H" || f.Length < 10) continue;
                LinkHold h = new LinkHold();
                h.Id = f[1];
                h.Kind = f[2];
                h.Customer = f[3];
                long amount; long.TryParse(f[4], NumberStyles.Integer, Inv, out amount);
                h.Amount = amount;
                h.From = f[5];
                h.By = f[6];
                h.CreatedUtc = ReadUtc(f[7]);
                h.State = f[8];
                int receipt; int.TryParse(f[9], NumberStyles.Integer, Inv, out receipt);
                h.Receipt = receipt;
                h.StampTill = f.Length > 10 ? f[10] : TillOf(h.Id);
                h.Rearmed = f.Length > 11 && f[11] == "1";
                h.ReleasedBy = f.Length > 12 ? f[12] : "";
                Row r = new Row { Hold = h };
                r.Reason = f.Length > 13 ? f[13] : "";
                r.Override = f.Length > 14 && f[14] == "1";
                r.ChangedUtc = f.Length > 15 ? ReadUtc(f[15]) : h.CreatedUtc;
                if (ValidId(h.Id)) _rows.Add(r);
            }
        }

        void Save(DateTime nowUtc)
        {
            // Closed holds are kept a while for the record, then dropped.
            _rows.RemoveAll(r => r.Hold.State != "held" && r.ChangedUtc > DateTime.MinValue
                && (nowUtc - r.ChangedUtc).TotalDays > KeepDays && !(r.Hold.State == "released" && r.Hold.Receipt > 0));
            StringBuilder sb = new StringBuilder();
            sb.Append("# kind\tid\tkind\tcustomer\tamount\tfrom\tby\tcreated\tstate\treceipt\tstampTill\trearmed\treleasedBy\treason\toverride\tchanged   - link holds, UTF-8\r\n");
            if (_frozen.Length > 0) sb.Append("F\t").Append(Clean(_frozen)).Append("\r\n");
            foreach (Row r in _rows)
            {
                LinkHold h = r.Hold;
                sb.Append("H\t").Append(Clean(h.Id)).Append('\t').Append(Clean(h.Kind)).Append('\t').Append(Clean(h.Customer))
                  .Append('\t').Append(h.Amount.ToString(Inv)).Append('\t').Append(Clean(h.From)).Append('\t').Append(Clean(h.By))
                  .Append('\t').Append(Utc(h.CreatedUtc)).Append('\t').Append(Clean(h.State)).Append('\t').Append(h.Receipt.ToString(Inv))
                  .Append('\t').Append(Clean(h.StampTill)).Append('\t').Append(h.Rearmed ? "1" : "0").Append('\t').Append(Clean(h.ReleasedBy))
                  .Append('\t').Append(Clean(r.Reason)).Append('\t').Append(r.Override ? "1" : "0").Append('\t').Append(Utc(r.ChangedUtc))
                  .Append("\r\n");
            }
            try
            {
                DurableFiles.Write(_path, sb.ToString());
            }
            catch (Exception ex) { Store.Log(ex); }
        }
        #endregion
    }
}
