using System;

namespace ZalteRio
{
    /// <summary>The layout words and extras of a printed receipt: the column headings (text
    /// keys) and whether the item count is printed under the totals.</summary>
    public sealed class ReceiptProfile
    {
        public string Code = "";
        public string ItemKey = "inv_col_item";
        public string QtyKey = "inv_col_qty";
        public string PriceKey = "inv_col_price";
        public string TotalKey = "inv_col_total";
        public bool ItemCount = true;

        /// <summary>The till receipt: Item, Qty, Price, Total, and the count of items.</summary>
        public static readonly ReceiptProfile EnglishPos = new ReceiptProfile { Code = "english_pos" };
    }
}
