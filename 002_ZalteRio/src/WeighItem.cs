using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A weighed product's own weighing data (setting wgt_items): what one piece
    /// weighs in the product's unit (so "3 pc" can be sold by weight), days it keeps once
    /// packed, the container it is usually weighed in, the word for its pack, the refill
    /// sizes offered, and whether it goes into blends.</summary>
    public sealed class WeighItem
    {
        public string Pid = "";
        public decimal PieceBase;
        public int ShelfDays;
        /// <summary>The usual container's id ("" = none).</summary>
        public string Tare = "";
        public string Pack = "";
        public List<decimal> Refills = new List<decimal>();
        public bool Blend;

        /// <summary>Nothing is set: the product needs no entry.</summary>
        public bool IsEmpty
        {
            get { return PieceBase <= 0m && ShelfDays <= 0 && Fmt.IsBlank(Tare) && Fmt.IsBlank(Pack) && Refills.Count == 0 && !Blend; }
        }
    }
}
