using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A sliding-window rate limit per key (a device id, an address): at most Count
    /// requests in any Seconds-long window. Thread-safe.</summary>
    public sealed class CheckerLimiter
    {
        /// <summary>Above this many keys, keys whose window has emptied are dropped.</summary>
        const int TidyAbove = 1000;

        public readonly int Count;
        public readonly int Seconds;
        readonly object _gate = new object();
        readonly Dictionary<string, Queue<DateTime>> _hits = new Dictionary<string, Queue<DateTime>>(StringComparer.Ordinal);

        public CheckerLimiter(int count, int seconds)
        {
            Count = Math.Max(1, count);
            Seconds = Math.Max(1, seconds);
        }

        /// <summary>Counts one request for key at now; false (and not counted) when the key has
        /// already used its budget in the window.</summary>
        public bool Take(string key, DateTime now)
        {
            string k = key ?? "";
            lock (_gate)
            {
                Queue<DateTime> q;
                if (!_hits.TryGetValue(k, out q))
                {
                    if (_hits.Count >= TidyAbove) Tidy(now);
                    q = new Queue<DateTime>();
                    _hits[k] = q;
                }
                DateTime from = now.AddSeconds(-Seconds);
                while (q.Count > 0 && q.Peek() <= from) q.Dequeue();
                if (q.Count >= Count) return false;
                q.Enqueue(now);
                return true;
            }
        }

        /// <summary>Forgets a key's history, so its next request starts a new window.</summary>
        public void Forget(string key)
        {
            lock (_gate) { _hits.Remove(key ?? ""); }
        }

        void Tidy(DateTime now)
        {
            DateTime from = now.AddSeconds(-Seconds);
            List<string> empty = new List<string>();
            foreach (KeyValuePair<string, Queue<DateTime>> kv in _hits)
            {
                Queue<DateTime> q = kv.Value;
                while (q.Count > 0 && q.Peek() <= from) q.Dequeue();
                if (q.Count == 0) empty.Add(kv.Key);
            }
            foreach (string k in empty) _hits.Remove(k);
        }
    }
}
