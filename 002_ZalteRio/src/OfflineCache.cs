using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The last good bundle kept on disk (Data\bundle.bin, protected at rest), so a till that
    /// cannot reach the cloud still opens on the shop's products, customers, accounts,
    /// settings, promotions and open shift, with the sign-in session it had.
    /// </summary>
    public static class OfflineCache
    {
        public const string FileName = "bundle.bin";

        public static void Save(string dataDir, IQueueProtector protector, string json)
        {
            DurableFiles.Write(Path.Combine(dataDir, FileName),
                (protector ?? new PlainProtector()).Protect(Encoding.UTF8.GetBytes(json ?? "")));
        }

        /// <summary>The cached JSON, or null when there is none or it won't unprotect (logged).</summary>
        public static string Load(string dataDir, IQueueProtector protector, Action<string> log)
        {
            string path = Path.Combine(dataDir, FileName);
            if (!File.Exists(path)) return null;
            try
            {
                byte[] data = File.ReadAllBytes(path);
                return Encoding.UTF8.GetString((protector ?? new PlainProtector()).Unprotect(data));
            }
            catch (Exception e)
            {
                if (log != null) log("offline cache: " + FileName + " won't open (" + e.Message + ")");
                return null;
            }
        }

        /// <summary>The cache in the bundle's own shape (CloudBundle.Parse reads it back), plus
        /// the identity it was taken under, the session and the moment ("cached_at").</summary>
        public static JsonObj ToJson(long changeId, List<Product> products, Dictionary<string, long> versions,
            List<Customer> customers, List<User> users, List<string> categories, List<string> noPrint,
            Dictionary<string, string> settings, CloudSubscription subscription, CloudShift shift,
            string device, string branch, string role, string deviceName, string session, DateTimeOffset now)
        {
            List<object> prows = new List<object>();
            JsonObj vers = new JsonObj();
            foreach (Product p in products)
            {
                long v;
                if (versions == null || !versions.TryGetValue(p.Id, out v)) v = 0;
                JsonObj row = CloudMap.ProductToJson(p, 0, true);
                row.Set("version", v);
                prows.Add(row);
                vers[p.Id] = v;
            }
            List<object> crows = new List<object>();
            foreach (Customer c in customers) crows.Add(CloudMap.CustomerToJson(c));
            List<object> urows = new List<object>();
            foreach (User u in users) urows.Add(CloudMap.UserToJson(u));
            List<object> cats = new List<object>();
            foreach (string c in categories ?? new List<string>())
                cats.Add(JsonText.Obj().Set("key", c ?? "").Set("noprint", noPrint != null && noPrint.Contains(c)));
            JsonObj kv = new JsonObj();
            if (settings != null) foreach (KeyValuePair<string, string> s in settings) kv[s.Key] = s.Value ?? "";
            return JsonText.Obj()
                .Set("change_id", changeId)
                .Set("device_name", deviceName ?? "")
                .Set("device", device ?? "")
                .Set("branch", branch ?? "")
                .Set("role", role ?? "")
                .Set("session", session ?? "")
                .Set("cached_at", Stamps.Iso(now))
                .Set("subscription", (subscription ?? new CloudSubscription()).ToJson())
                .Set("products", prows)
                .Set("versions", vers)
                .Set("customers", crows)
                .Set("users", urows)
                .Set("shift", shift != null ? (object)shift.ToJson() : null)
                .Set("categories", cats)
                .Set("settings", kv);
        }

        /// <summary>Adds the promotions, in the form the promotions file keeps them.</summary>
        public static JsonObj WithPromotions(JsonObj data, List<Promotion> promotions)
        {
            if (data == null) return null;
            List<object> list = new List<object>();
            if (promotions != null && promotions.Count > 0)
            {
                object parsed = JsonText.Parse(ZalteRio.Promotions.WriteList(promotions));
                if (parsed is List<object>) list = (List<object>)parsed;
                else { List<object> inner = JsonText.Arr(parsed, "promotions"); if (inner.Count > 0) list = inner; }
            }
            data.Set("promotions", list);
            return data;
        }
    }
}
