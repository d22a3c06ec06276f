using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>The payment journal, payments.journal in the data folder: every payment attempt
    /// with where it stands. The file is the JSON {"v":1,"entries":[...]} passed through the
    /// protector (DPAPI on Windows, so it reads only on this machine) and is replaced whole at
    /// every change (a temporary file, then a swap), so a crash leaves the old or the new one.
    /// Closed attempts are kept 30 days, then dropped.</summary>
    public sealed class PaymentJournal
    {
        public const string FileName = "payments.journal";
        public const int KeepDays = 30;

        readonly string _path;
        readonly IQueueProtector _protector;
        readonly Action<string> _log;
        readonly object _gate = new object();
        readonly List<PaymentJournalEntry> _entries = new List<PaymentJournalEntry>();

        PaymentJournal(string path, IQueueProtector protector, Action<string> log)
        {
            _path = path;
            _protector = protector ?? new PlainProtector();
            _log = log ?? delegate (string m) { };
            Load();
        }

        /// <summary>The journal of a data folder.</summary>
        public static PaymentJournal InFolder(string dir, IQueueProtector protector, Action<string> log)
        {
            return new PaymentJournal(Path.Combine(dir ?? "", FileName), protector, log);
        }

        public string Path_ { get { return _path; } }

        /// <summary>A copy of the attempt with this key; null when there is none.</summary>
        public PaymentJournalEntry Find(string key)
        {
            lock (_gate)
            {
                int i = IndexOf(key);
                return i < 0 ? null : _entries[i].Copy();
            }
        }

        /// <summary>Copies of every attempt, oldest first.</summary>
        public List<PaymentJournalEntry> All()
        {
            lock (_gate)
            {
                List<PaymentJournalEntry> list = new List<PaymentJournalEntry>(_entries.Count);
                foreach (PaymentJournalEntry e in _entries) list.Add(e.Copy());
                return list;
            }
        }

        /// <summary>Writes the attempt (new, or in place of the one with its key) and saves the file.</summary>
        public void Put(PaymentJournalEntry e)
        {
            if (e == null || Fmt.IsBlank(e.Key)) throw new ArgumentException("a journal entry needs a key");
            lock (_gate)
            {
                e.Updated = Stamps.Iso(Host.Clock.NowOffset);
                if (e.Created.Length == 0) e.Created = e.Updated;
                int i = IndexOf(e.Key);
                if (i < 0) _entries.Add(e.Copy()); else _entries[i] = e.Copy();
                Save();
            }
        }

        int IndexOf(string key)
        {
            for (int i = 0; i < _entries.Count; i++)
                if (string.Equals(_entries[i].Key, key, StringComparison.Ordinal)) return i;
            return -1;
        }

        void Load()
        {
            if (!File.Exists(_path)) return;
            try
            {
                byte[] raw = File.ReadAllBytes(_path);
                string text = Encoding.UTF8.GetString(_protector.Unprotect(raw));
                foreach (object o in JsonText.Arr(JsonText.Parse(text), "entries"))
                {
                    PaymentJournalEntry e = PaymentJournalEntry.FromJson(o);
                    if (e.Key.Length > 0 && IndexOf(e.Key) < 0) _entries.Add(e);
                }
            }
            catch (Exception ex)
            {
                // An unreadable journal is kept aside, never overwritten: what it holds may be
                // money that has to be found by hand.
                string aside = _path + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", Fmt.Inv);
                _log("pay: the payment journal could not be read (" + ex.Message + "); kept as " + System.IO.Path.GetFileName(aside));
                try { File.Move(_path, aside); } catch (Exception mx) { _log("pay: " + mx.Message); }
                _entries.Clear();
            }
        }

        void Save()
        {
            // Closed attempts older than KeepDays go; open ones stay whatever their age.
            DateTimeOffset cut = Host.Clock.NowOffset.AddDays(-KeepDays);
            _entries.RemoveAll(delegate (PaymentJournalEntry e)
            {
                DateTimeOffset at;
                return e.Closed && Stamps.TryParseIso(e.Updated, out at) && at < cut;
            });
            List<object> list = new List<object>(_entries.Count);
            foreach (PaymentJournalEntry e in _entries) list.Add(e.ToJson());
            byte[] plain = Encoding.UTF8.GetBytes(JsonText.Write(JsonText.Obj().Set("v", 1).Set("entries", list)));
            DurableFiles.Write(_path, _protector.Protect(plain));
        }
    }
}
