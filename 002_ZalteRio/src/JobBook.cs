using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The jobs file read whole (<see cref="JobFile.Parse"/>): every job as it stands, the
    /// receipts that collected from each, and the customers' measurement sets. It finds and
    /// searches jobs, works out each job's state (<see cref="State"/>) and the highest number a
    /// series has used.
    /// </summary>
    public class JobBook
    {
        private readonly List<Job> _jobs = new List<Job>();
        private readonly Dictionary<string, int> _index = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<JobCollection>> _collections = new Dictionary<string, List<JobCollection>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<MeasureSet>> _measures = new Dictionary<string, List<MeasureSet>>(StringComparer.Ordinal);

        /// <summary>Every job, in the order they were first written.</summary>
        public List<Job> Jobs { get { return new List<Job>(_jobs); } }

        // ---- filling (JobFile) ----

        internal void Put(Job j)
        {
            int at;
            if (_index.TryGetValue(j.Id, out at))
            {
                // A later line wins unless it carries an older revision.
                if (j.Rev >= _jobs[at].Rev) _jobs[at] = j;
                return;
            }
            _index[j.Id] = _jobs.Count;
            _jobs.Add(j);
        }

        internal void PutCollection(string jobId, JobCollection c)
        {
            List<JobCollection> list;
            if (!_collections.TryGetValue(jobId, out list)) _collections[jobId] = list = new List<JobCollection>();
            // The same receipt is written once; a retry that wrote it again counts once.
            foreach (JobCollection old in list) if (old.Key == c.Key && !old.Void) return;
            list.Add(c);
        }

        internal void PutVoid(string jobId, string receipt, string at, string by)
        {
            List<JobCollection> list;
            if (!_collections.TryGetValue(jobId, out list)) return;
            for (int i = list.Count - 1; i >= 0; i--)
                if (!list[i].Void && list[i].Receipt == receipt)
                {
                    list[i].Void = true; list[i].VoidAt = at ?? ""; list[i].VoidBy = by ?? "";
                    return;
                }
        }

        internal void PutMeasure(string customerId, MeasureSet m)
        {
            List<MeasureSet> list;
            if (!_measures.TryGetValue(customerId, out list)) _measures[customerId] = list = new List<MeasureSet>();
            list.RemoveAll(x => x.Id == m.Id);
            list.Add(m);
        }

        // ---- reading ----

        /// <summary>The job with this id (or, failing that, this number); null when none.</summary>
        public Job Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            int at;
            if (_index.TryGetValue(id, out at)) return _jobs[at];
            foreach (Job j in _jobs) if (string.Equals(j.Number, id, StringComparison.OrdinalIgnoreCase)) return j;
            return null;
        }

        /// <summary>
        /// The jobs a word finds: a job or piece number (a scanned tag finds its job; "12" finds
        /// J-0012), a phone number (three digits or more, anywhere in the phone) or part of the
        /// customer's name. Exact number hits come first, then the newest jobs.
        /// </summary>
        public List<Job> Search(string word)
        {
            var hits = new List<Job>();
            string w = (word ?? "").Trim();
            if (w.Length == 0) return hits;
            string number = JobNumbers.JobOf(w);
            string digits = PhoneRules.Digits(w);
            bool allDigits = digits.Length == w.Replace(" ", "").Length;
            var exact = new List<Job>();
            for (int i = _jobs.Count - 1; i >= 0; i--)
            {
                Job j = _jobs[i];
                if (j.Number.Length > 0 && (string.Equals(j.Number, number, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(j.Number, w, StringComparison.OrdinalIgnoreCase)))
                { exact.Add(j); continue; }
                if (allDigits && digits.Length > 0 && SeqMatches(j, digits)) { exact.Add(j); continue; }
                if (digits.Length >= 3 && allDigits && PhoneRules.Digits(j.Phone).Contains(digits)) { hits.Add(j); continue; }
                if (w.Length >= 2 && (j.Name ?? "").IndexOf(w, StringComparison.CurrentCultureIgnoreCase) >= 0) { hits.Add(j); continue; }
            }
            exact.AddRange(hits);
            return exact;
        }

        static bool SeqMatches(Job j, string digits)
        {
            long n;
            return digits.Length <= 9 && long.TryParse(digits, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out n) && n > 0 && j.Seq == n && j.Number.Length > 0;
        }

        /// <summary>Every receipt that collected from the job (voided ones marked).</summary>
        public List<JobCollection> CollectionsOf(string jobId)
        {
            List<JobCollection> list;
            return jobId != null && _collections.TryGetValue(jobId, out list) ? new List<JobCollection>(list) : new List<JobCollection>();
        }

        /// <summary>The job a receipt collected from (the receipt not voided); null when none.</summary>
        public Job CollectedBy(string receipt, out JobCollection col)
        {
            col = null;
            if (string.IsNullOrEmpty(receipt)) return null;
            foreach (var kv in _collections)
                foreach (JobCollection c in kv.Value)
                    if (!c.Void && c.Receipt == receipt)
                    {
                        Job j = Find(kv.Key);
                        if (j != null) { col = c; return j; }
                    }
            return null;
        }

        /// <summary>The customer's measurement sets, the newest first.</summary>
        public List<MeasureSet> MeasuresOf(string customerId)
        {
            var list = new List<MeasureSet>();
            List<MeasureSet> mine;
            if (customerId != null && _measures.TryGetValue(customerId, out mine))
                for (int i = mine.Count - 1; i >= 0; i--) list.Add(mine[i]);
            return list;
        }

        /// <summary>The highest number series <paramref name="series"/> used in the book (0 when none).</summary>
        public long HighestSeq(string series)
        {
            long top = 0;
            foreach (Job j in _jobs)
            {
                long n = 0;
                if (j.Series == series) n = j.Seq;
                else
                {
                    string s; long parsed;
                    if (TillSeries.TryParse(j.Number, out s, out parsed) && s == series) n = parsed;
                }
                if (n > top) top = n;
            }
            return top;
        }

        /// <summary>One job's state, priced with the VAT given; <paramref name="depositLeft"/> says
        /// what is left of the job's deposit.</summary>
        public JobState State(Job j, decimal vat, bool vatAdded, Func<Job, long> depositLeft)
        {
            var st = new JobState { Job = j, Vat = vat, VatAdded = vatAdded };
            if (j == null) return st;
            st.Collections = CollectionsOf(j.Id);
            st.Total = JobMath.TotalOf(j, vat, vatAdded);
            foreach (JobCollection c in st.Collections) if (!c.Void) st.Collected += c.Total;
            st.DepositLeft = depositLeft == null ? 0 : Math.Max(0, depositLeft(j));
            if (j.Status == "cancelled") st.LeftTotal = 0;
            else
            {
                var left = new List<KeyValuePair<long, long>>();
                for (int i = 0; i < j.Lines.Count; i++)
                {
                    long q = st.Left(i);
                    if (q > 0) left.Add(new KeyValuePair<long, long>(j.Lines[i].Price, q));
                }
                long rest = st.EstimateLeft;
                if (rest > 0) left.Add(new KeyValuePair<long, long>(rest, 1000));
                st.LeftTotal = left.Count == 0 ? 0 : JobMath.TotalOf(left, vat, vatAdded);
            }
            return st;
        }

        /// <summary>Every job's state.</summary>
        public List<JobState> States(decimal vat, bool vatAdded, Func<Job, long> depositLeft)
        {
            var list = new List<JobState>();
            foreach (Job j in _jobs) list.Add(State(j, vat, vatAdded, depositLeft));
            return list;
        }
    }
}
