/*
 * Wires the shared Host entry points to the desktop implementations, once per process. The
 * settings provider and the small adapter classes below forward each call to Store, License or
 * StockLog at the moment of use, so Host consumers reach the desktop's live state through
 * interfaces rather than through those classes directly.
 */
using System.Collections.Generic;

namespace ZalteRio
{
    public static class DesktopHost
    {
        private static bool _wired;

        public static void Wire()
        {
            // Repeated calls are no-ops, so the adapters are created only on the first call.
            if (_wired) return;
            _wired = true;
            // A method group rather than a value: Host asks for Store.Settings on each use, so a
            // settings object replaced later is still the one returned.
            Host.SettingsProvider = CurrentSettings;
            Host.Data = new StoreData();
            Host.Features = new LicenseFeatures();
            Host.Stock = new StoreStock();
            Host.Lots = new StoreLots();
        }

        private static ISettings CurrentSettings() { return Store.Settings; }

        private sealed class StoreData : IDataStore
        {
            public List<Product> Products { get { return Store.Products; } }
            public List<Customer> Customers { get { return Store.Customers; } }
            public List<Supplier> Suppliers { get { return Store.Suppliers; } }
            public List<User> Users { get { return Store.Users; } }
            public void SaveProducts() { Store.SaveProducts(); }
        }

        private sealed class LicenseFeatures : IFeatureGate
        {
            public bool Feature(string key) { return Store.Feature(key); }
            public bool FieldOn(string key) { return Store.FieldOn(key); }
            public bool Allows(string capability) { return License.Allows(capability); }
        }

        private sealed class StoreStock : IStockWriter
        {
            /// <summary>
            /// Callers that lock this object share the same lock object as StockLog.
            /// </summary>
            public object Lock { get { return StockLog.Lock; } }
            public void MoveStock(Product p, decimal delta, string kind, string reference, string user) { Store.MoveStock(p, delta, kind, reference, user); }
            public void SetStock(Product p, decimal value, string kind, string reference, string user) { Store.SetStock(p, value, kind, reference, user); }
            /// <summary>
            /// Each call starts a new, separate batch.
            /// </summary>
            public IStockBatch Begin() { return new StockLog.Batch(); }
        }
    }
}
