namespace ZalteRio
{
    /// <summary>One product on a purchase order: the pieces ordered (Packs × UnitsPerPack when
    /// ordered by the pack), the cost of one piece and what has come in so far.</summary>
    public class PoLine
    {
        public string ProductId = "";
        public string ProductName = "";
        public string Barcode = "";
        /// <summary>Pieces ordered.</summary>
        public decimal Qty;
        /// <summary>Packs ordered (0 when ordered by the piece) and the pieces in one pack.</summary>
        public int Packs;
        public decimal UnitsPerPack;
        /// <summary>The cost of one piece.</summary>
        public decimal UnitCost;
        /// <summary>Pieces received so far.</summary>
        public decimal Received;

        /// <summary>Pieces still to come (never below 0).</summary>
        public decimal Outstanding { get { return Qty > Received ? Qty - Received : 0m; } }

        /// <summary>Everything ordered has come in.</summary>
        public bool Done { get { return Received >= Qty; } }

        /// <summary>The line at the ordered cost.</summary>
        public decimal Total { get { return Qty * UnitCost; } }
    }
}
