using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The shop data the sync client reads and changes: the catalogue (changed only
    /// inside Locked), this PC's own sales, stock moves, pictures, the licence and a backup.</summary>
    public interface ISyncStore
    {
        List<Product> Products { get; }
        void Locked(Action change);
        void SaveProducts();
        Product AddProduct(string preferId, string category);
        List<Sale> OwnSales(DateTime from, DateTime to);
        void MoveStock(Product p, decimal delta, string kind, string reference);
        void SetStock(Product p, decimal value, string reference);
        byte[] ReadPicture(string file);
        string SavePicture(byte[] jpeg, string name);
        bool Allows(string cap);
        string Backup();
    }
}
