using System;

namespace ZalteRio
{
    /// <summary>How much of one bill line leaves with the split: the line's index and the quantity.</summary>
    public class SplitAsk
    {
        public int Line;
        public decimal Qty;

        public SplitAsk(int line, decimal qty)
        {
            Line = line;
            Qty = qty;
        }
    }
}
