using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// Everything a cloud till sells from, in one answer (GET /v1/till/bundle) or from the
    /// offline cache: products with their versions, customers, users, the open shift, the
    /// subscription, this device's name, promotions, the shop settings and the no-print
    /// categories, and the change id it is current to.
    /// </summary>
    public sealed class CloudBundle
    {
        public List<Product> Products = new List<Product>();
        public Dictionary<string, long> Versions = new Dictionary<string, long>(StringComparer.Ordinal);
        public List<Customer> Customers = new List<Customer>();
        public List<User> Users = new List<User>();
        public CloudShift Shift;
        public CloudSubscription Subscription = new CloudSubscription();
        public string DeviceName = "";
        public List<Promotion> Promotions = new List<Promotion>();
        /// <summary>The shop settings; null when the answer carried none (the copy kept stays).</summary>
        public Dictionary<string, string> Settings;
        /// <summary>The categories whose lines are not printed; null when the answer did not say.</summary>
        public List<string> NoPrintCategories;
        public long ChangeId;

        /// <summary>
        /// Reads {"change_id","device_name" (or "device":{"name"}),"subscription":{...},
        /// "products":[rows with "version"],"customers":[...],"users":[...],"shift":{...},
        /// "promotions":[...],"settings":{key:value},"categories":[{"key","noprint"}]}.
        /// </summary>
        public static CloudBundle Parse(object raw)
        {
            if (!(raw is Dictionary<string, object>)) throw new FormatException("the bundle is not a JSON object");
            CloudBundle b = new CloudBundle();
            b.ChangeId = JsonText.Long(raw, "change_id");
            b.DeviceName = JsonText.Str(raw, "device_name");
            object dev = JsonText.Get(raw, "device");
            if (b.DeviceName.Length == 0 && dev is Dictionary<string, object>) b.DeviceName = JsonText.Str(dev, "name");
            b.Subscription = CloudSubscription.Parse(JsonText.Get(raw, "subscription"));

            foreach (object row in JsonText.Arr(raw, "products"))
            {
                if (JsonText.Bool(row, "deleted")) continue;
                Product p = CloudMap.ProductFromJson(row);
                if (p == null || string.IsNullOrEmpty(p.Id)) continue;
                b.Products.Add(p);
                b.Versions[p.Id] = CloudMap.ProductVersion(row);
            }
            // Versions kept apart (the cache) win over a row's own.
            object vers = JsonText.Get(raw, "versions");
            if (vers is Dictionary<string, object>)
                foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)vers)
                    b.Versions[kv.Key] = JsonText.Long(vers, kv.Key);
            b.Products.Sort(delegate(Product x, Product y) { return x.Order.CompareTo(y.Order); });

            foreach (object row in JsonText.Arr(raw, "customers"))
            {
                if (JsonText.Bool(row, "deleted")) continue;
                Customer c = CloudMap.CustomerFromJson(row);
                if (c != null && c.Id.Length > 0) b.Customers.Add(c);
            }
            foreach (object row in JsonText.Arr(raw, "users"))
            {
                User u = CloudMap.UserFromJson(row);
                if (u != null && u.Id.Length > 0) b.Users.Add(u);
            }
            b.Shift = CloudShift.Parse(JsonText.Get(raw, "shift"));

            object promos = JsonText.Get(raw, "promotions");
            if (promos is List<object> && ((List<object>)promos).Count > 0)
            {
                try { b.Promotions = ZalteRio.Promotions.ParseList(JsonText.Write(promos)); }
                catch (Exception e) { Store.Log("cloud bundle promotions: " + e.Message); }
            }

            object settings = JsonText.Get(raw, "settings");
            if (settings is Dictionary<string, object>)
            {
                Dictionary<string, object> src = (Dictionary<string, object>)settings;
                if (src.ContainsKey("kv") && src["kv"] is Dictionary<string, object>) src = (Dictionary<string, object>)src["kv"];
                b.Settings = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, object> kv in src)
                    b.Settings[kv.Key] = Text(kv.Value);
            }
            if (JsonText.Has(raw, "categories"))
            {
                b.NoPrintCategories = new List<string>();
                foreach (object c in JsonText.Arr(raw, "categories"))
                    if (JsonText.Bool(c, "noprint")) b.NoPrintCategories.Add(JsonText.Str(c, "key"));
            }
            else if (JsonText.Has(raw, "noprint"))
            {
                b.NoPrintCategories = new List<string>();
                foreach (object c in JsonText.Arr(raw, "noprint")) b.NoPrintCategories.Add(Text(c));
            }
            return b;
        }

        /// <summary>A setting's value as the till keeps it: booleans as "true"/"false", numbers
        /// invariant.</summary>
        private static string Text(object v)
        {
            if (v == null) return "";
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is string) return (string)v;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }
}
