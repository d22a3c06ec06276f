using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// Receipt numbers across linked tills, and how one sale is known on every till:
    /// - the main till numbers from 1 up (or inside its block after a takeover);
    /// - a second till without the main till numbers from its own offline range,
    ///   till n × 1,000,000 + its own counter (till 3: 3,000,001 …);
    /// - a till that becomes the main till takes the block epoch × 10,000,000 + till × 1,000,000
    ///   (epoch 2, till 3: 23,000,000 …), which no other till and no offline range ever uses.
    /// A sale's key is its stamp (the till id and that till's sequence), the same on the till
    /// that sold it and on the main till that filed it.
    /// </summary>
    public static class LinkNumbers
    {
        public const int BlockSize = 1000000;
        /// <summary>How long a failed call keeps a second till on its own range before it asks again.</summary>
        public const int LocalRangeSeconds = 60;

        static int Parse(string text)
        {
            int n;
            return int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : -1;
        }

        /// <summary>The first number of the block a till takes when it becomes the main till.</summary>
        public static int BlockStart(int epoch, int tillNo)
        {
            int e = Math.Max(1, Math.Min(200, epoch));
            int t = Math.Max(1, Math.Min(9, tillNo));
            return e * 10 * BlockSize + t * BlockSize;
        }

        public static bool InBlock(int no, int blockStart)
        {
            return blockStart > 0 && no >= blockStart && no < blockStart + BlockSize;
        }

        /// <summary>
        /// The last number taken in the block: the counter when it lies in the block and is not
        /// behind a receipt on record there, else the highest such receipt (or the block's start
        /// less one). <paramref name="damaged"/> says the counter had to be corrected.
        /// </summary>
        public static int LastTakenInBlock(string counterText, IEnumerable<int> onRecord, int blockStart, out bool damaged)
        {
            int highest = blockStart - 1;
            if (onRecord != null)
                foreach (int n in onRecord) if (InBlock(n, blockStart) && n > highest) highest = n;
            int c = Parse(counterText);
            bool fits = c >= blockStart - 1 && c < blockStart + BlockSize;
            damaged = !fits || c < highest;
            return damaged ? highest : c;
        }

        /// <summary>
        /// The last number a second till took from its own offline range, as its own counter
        /// (without the range's base): the most of its own counter file, a shared counter that
        /// holds a number of this range, and the receipts on record in the range.
        /// </summary>
        public static int OfflineLastTaken(string ownText, string sharedText, IEnumerable<int> onRecord, int tillNo)
        {
            int baseNo = Math.Max(1, Math.Min(9, tillNo)) * BlockSize;
            int last = Math.Max(0, Parse(ownText));
            int shared = Parse(sharedText);
            if (shared > baseNo && shared < baseNo + BlockSize) last = Math.Max(last, shared - baseNo);
            if (onRecord != null)
                foreach (int n in onRecord)
                    if (n > baseNo && n < baseNo + BlockSize) last = Math.Max(last, n - baseNo);
            return Math.Min(last, BlockSize - 2);
        }

        /// <summary>True while a second till should number from its own range: the last call to
        /// the main till failed, nothing has answered since, and that was under a minute ago.</summary>
        public static bool UseLocalRange(DateTime now, DateTime lastOk, DateTime lastFail)
        {
            return lastFail > lastOk && (now - lastFail).TotalSeconds < LocalRangeSeconds;
        }

        /// <summary>The sale's key on every till: "tillId:seq" from its stamp; an unstamped
        /// (older) receipt is known by kind, number and time.</summary>
        public static string SaleKey(Sale s)
        {
            if (s == null) return "";
            if (s.Stamp != null && s.Stamp.IsSet) return s.Stamp.Till + ":" + s.Stamp.Seq.ToString(CultureInfo.InvariantCulture);
            return "r:" + (s.Kind ?? "") + ":" + s.ReceiptNo.ToString(CultureInfo.InvariantCulture) + ":" + s.Time.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>Whether two records are the same sale: the same stamp, or for unstamped ones
        /// the same kind, number and time to the second.</summary>
        public static bool SameSale(Sale a, Sale b)
        {
            if (a == null || b == null) return false;
            bool sa = a.Stamp != null && a.Stamp.IsSet, sb = b.Stamp != null && b.Stamp.IsSet;
            if (sa && sb) return a.Stamp.Till == b.Stamp.Till && a.Stamp.Seq == b.Stamp.Seq;
            return a.Kind == b.Kind && a.ReceiptNo == b.ReceiptNo && a.ReceiptNo != 0
                && Math.Abs((a.Time - b.Time).TotalSeconds) < 1;
        }

        /// <summary>The sales whose key is not among the keys the other till has, in order.</summary>
        public static List<Sale> Missing(IEnumerable<Sale> mine, IEnumerable<string> haveKeys)
        {
            var have = new HashSet<string>(haveKeys ?? new string[0], StringComparer.Ordinal);
            var list = new List<Sale>();
            if (mine == null) return list;
            foreach (Sale s in mine) if (s != null && !have.Contains(SaleKey(s))) list.Add(s);
            return list;
        }
    }
}
