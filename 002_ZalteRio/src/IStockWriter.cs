namespace ZalteRio
{
    /// <summary>Stock writes through Host.Stock: single moves, a set count, or a batch begun
    /// under Lock.</summary>
    public interface IStockWriter
    {
        object Lock { get; }
        void MoveStock(Product p, decimal delta, string kind, string reference, string user);
        void SetStock(Product p, decimal value, string kind, string reference, string user);
        IStockBatch Begin();
    }
}
