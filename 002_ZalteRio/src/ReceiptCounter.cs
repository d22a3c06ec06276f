using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The receipt counter file (counter.txt): the last receipt number taken, checked
    /// against the receipts on file so numbering never starts over.</summary>
    public static class ReceiptCounter
    {
        /// <summary>Numbers from this one up belong to the offline ranges of linked tills
        /// (till × 1,000,000 + n) and are not part of the shop's own sequence.</summary>
        public const int OfflineFloor = 1000000;

        /// <summary>The number the file holds; -1 when there is no file text or it is not a
        /// whole number of 0 or more.</summary>
        public static int Parse(string text)
        {
            if (text == null) return -1;
            string t = text.Trim().Trim('\uFEFF').Trim();
            int n;
            if (t.Length == 0 || !int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out n)) return -1;
            return n;
        }

        /// <summary>The highest receipt number of the shop's own sequence among those given
        /// (offline-range numbers left out); 0 when there is none.</summary>
        public static int HighestNormal(IEnumerable<int> taken)
        {
            int max = 0;
            if (taken == null) return 0;
            foreach (int n in taken)
                if (n > max && n < OfflineFloor) max = n;
            return max;
        }

        /// <summary>The last number taken: the counter's, unless it is missing, damaged or
        /// behind the highest receipt on file; then the highest one, and
        /// <paramref name="lost"/> says the counter must be written again.</summary>
        public static int LastTaken(string fileText, int highest, out bool lost)
        {
            int fromFile = Parse(fileText);
            if (highest < 0) highest = 0;
            if (fromFile >= highest)
            {
                lost = false;
                return fromFile;
            }
            // A missing counter on an empty shop starts at 0 without anything to repair.
            lost = highest > 0;
            return highest;
        }
    }
}
