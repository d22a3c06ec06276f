using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>Receipt numbers as printed: an optional prefix (a till or branch mark such as
    /// "T2" or "B1") and the running number, e.g. "T2-57", "B1/000123" or plain "57".</summary>
    public static class ReceiptNumbers
    {
        /// <summary>Splits a printed number into its prefix and its running number; false when
        /// no digits end the text (then the number is 0 and the prefix the whole text).</summary>
        public static bool TryParse(string number, out string prefix, out long receiptNo)
        {
            prefix = "";
            receiptNo = 0;
            string t = (number ?? "").Trim();
            if (t.Length == 0) return false;
            int end = t.Length;
            int start = end;
            while (start > 0 && char.IsDigit(t[start - 1]) && t[start - 1] < 128) start--;
            if (start == end)
            {
                prefix = t;
                return false;
            }
            string digits = t.Substring(start, end - start);
            // A run too long for a receipt number is not one.
            if (digits.Length > 18 || !long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out receiptNo))
            {
                receiptNo = 0;
                prefix = t;
                return false;
            }
            prefix = t.Substring(0, start).TrimEnd('-', '/', ' ', '#', '.', '_').Trim();
            return true;
        }
    }
}
