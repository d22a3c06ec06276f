using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The shop's lists as the desks see them through Host.Data; the desktop wires the
    /// Store behind it (DesktopHost).</summary>
    public interface IDataStore
    {
        List<Product> Products { get; }
        List<Customer> Customers { get; }
        List<Supplier> Suppliers { get; }
        List<User> Users { get; }
        void SaveProducts();
    }
}
