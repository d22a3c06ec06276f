using System;

namespace ZalteRio
{
    /// <summary>One row of a printed document's meta or totals block: a label and its value on
    /// one line (Type ""), a centred text (Type "text", the text in Label) or a short rule
    /// (Type "rule"). Key names the row for whoever looks for it ("number", "total"...).</summary>
    public class ReceiptRow
    {
        public string Key = "";
        public string Label = "";
        public string Value = "";
        /// <summary>"" for a label/value pair, "text" or "rule".</summary>
        public string Type = "";
        /// <summary>"" for the body size, "small" or "big".</summary>
        public string Style = "";
        /// <summary>No gap after the row (it belongs with the next one).</summary>
        public bool NoGap;
        /// <summary>The value reads left to right (a number, a code) even in right-to-left text.</summary>
        public bool Ltr;

        public static ReceiptRow Pair(string key, string label, string value)
        {
            return new ReceiptRow { Key = key ?? "", Label = label ?? "", Value = value ?? "" };
        }

        public static ReceiptRow Text(string key, string text)
        {
            return new ReceiptRow { Key = key ?? "", Label = text ?? "", Type = "text" };
        }

        public static ReceiptRow Rule()
        {
            return new ReceiptRow { Key = "rule", Type = "rule" };
        }

        public ReceiptRow Small() { Style = "small"; return this; }

        public ReceiptRow Big() { Style = "big"; return this; }

        public ReceiptRow LeftToRight() { Ltr = true; return this; }
    }
}
