using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// credit-book.tsv read whole (<see cref="RemFile.Parse"/>): each customer's profile as it
    /// stands, every reminder with what became of it, and the history notes. Profiles and
    /// reminders are saved whole on every change; the latest line of each wins.
    /// </summary>
    public class RemDeskBook
    {
        private readonly Dictionary<string, RemProfile> _profiles = new Dictionary<string, RemProfile>(StringComparer.Ordinal);
        private readonly Dictionary<string, RemQueueEntry> _entries = new Dictionary<string, RemQueueEntry>(StringComparer.Ordinal);
        private readonly List<string> _order = new List<string>();
        private readonly List<RemNote> _notes = new List<RemNote>();

        internal void Put(RemProfile p) { _profiles[p.Customer] = p; }

        internal void Put(RemQueueEntry e)
        {
            if (!_entries.ContainsKey(e.Id)) _order.Add(e.Id);
            _entries[e.Id] = e;
        }

        internal void Put(RemNote n) { _notes.Add(n); }

        /// <summary>Every saved profile.</summary>
        public List<RemProfile> Profiles { get { return new List<RemProfile>(_profiles.Values); } }

        /// <summary>Every reminder, in the order they were first written.</summary>
        public List<RemQueueEntry> Entries
        {
            get { var l = new List<RemQueueEntry>(); foreach (string id in _order) l.Add(_entries[id]); return l; }
        }

        /// <summary>The customer's profile (a copy to change and save); a new one with the shop's
        /// limit and terms when the customer has none yet.</summary>
        public RemProfile Profile(string cid)
        {
            RemProfile p;
            if (cid != null && _profiles.TryGetValue(cid, out p)) return p.Copy();
            return new RemProfile { Customer = cid ?? "" };
        }

        /// <summary>The reminder with this id; null when there is none.</summary>
        public RemQueueEntry Entry(string id)
        {
            RemQueueEntry e;
            return id != null && _entries.TryGetValue(id, out e) ? e : null;
        }

        /// <summary>
        /// The list the desk works from on <paramref name="today"/>: each customer's latest
        /// reminder that is still open (from today or an earlier day), and today's that were
        /// already answered (so the desk sees what was done). Open ones first, missed promises
        /// first among them, then the larger amounts.
        /// </summary>
        public List<RemQueueEntry> ToSend(DateTime today)
        {
            string day = Fmt.Date(today.Date);
            var latest = new Dictionary<string, RemQueueEntry>(StringComparer.Ordinal);
            foreach (string id in _order)
            {
                RemQueueEntry e = _entries[id];
                if (string.CompareOrdinal(e.Day, day) > 0) continue;
                latest[e.Customer] = e;
            }
            var list = new List<RemQueueEntry>();
            foreach (RemQueueEntry e in latest.Values)
                if (e.State == "open" || e.Day == day) list.Add(e);
            list.Sort((a, b) =>
            {
                bool ao = a.State == "open", bo = b.State == "open";
                if (ao != bo) return ao ? -1 : 1;
                if (a.Broken != b.Broken) return a.Broken ? -1 : 1;
                if (a.Amount != b.Amount) return b.Amount.CompareTo(a.Amount);
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return list;
        }

        /// <summary>The customer's history, the newest first.</summary>
        public List<RemNote> NotesOf(string cid)
        {
            var list = new List<RemNote>();
            for (int i = _notes.Count - 1; i >= 0; i--)
                if (_notes[i].Customer == cid) list.Add(_notes[i]);
            return list;
        }

        /// <summary>Every history note, in file order.</summary>
        public List<RemNote> Notes { get { return new List<RemNote>(_notes); } }
    }
}
