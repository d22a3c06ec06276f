namespace ZalteRio
{
    /// <summary>A set of stock moves written to the movement log together on
    /// <see cref="Commit"/> (StockLog.Batch on the desktop, begun through Host.Stock).</summary>
    public interface IStockBatch
    {
        /// <summary>Changes the product's stock by delta and notes the move.</summary>
        void Move(Product p, decimal delta, string kind, string reference, string user);

        /// <summary>The same, taken from the given lot ("" = the lot book chooses).</summary>
        void Move(Product p, decimal delta, string kind, string reference, string user, string lot);

        /// <summary>Notes a move without touching the product; returns the move's stamp.</summary>
        Stamp Line(string productId, decimal delta, decimal after, string kind, string reference, string user);

        /// <summary>Writes the noted moves.</summary>
        void Commit();
    }
}
