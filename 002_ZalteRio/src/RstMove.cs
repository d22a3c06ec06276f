using System;

namespace ZalteRio
{
    /// <summary>A stock movement as the restock maths reads it: the product, the day it happened,
    /// the change in stock and its kind ("sale", "receive", "waste"...).</summary>
    public class RstMove
    {
        public readonly string ProductId;
        public readonly DateTime Day;
        public readonly decimal Delta;
        public readonly string Kind;

        public RstMove(string productId, DateTime day, decimal delta, string kind)
        {
            ProductId = productId ?? "";
            Day = day.Date;
            Delta = delta;
            Kind = kind ?? "";
        }

        /// <summary>Stock that left by being sold (a sale, less what came back on a return or a void).</summary>
        public bool IsSale { get { return Kind == "sale"; } }
    }
}
