/*
 * Reads and writes the delivery areas kept as a JSON list, reusing the lenient list reader and
 * field helpers of Driver, and finds an area by its id.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ZalteRio
{
    /// <summary>A delivery area with its fee and its own minimum order (0: the shop's minimum applies),
    /// kept in the setting dlv_areas as a JSON list.</summary>
    public class DeliveryArea
    {
        public string Id = "";
        public string Name = "";
        public decimal Fee;
        public decimal Min;

        public static List<DeliveryArea> Parse(string json)
        {
            List<DeliveryArea> list = new List<DeliveryArea>();
            foreach (IDictionary<string, object> m in Driver.Rows(json))
            {
                DeliveryArea a = new DeliveryArea();
                a.Id = Driver.Str(m, "id");
                a.Name = Driver.Str(m, "name");
                // Negative or unreadable fees and minimums become 0.
                a.Fee = Math.Max(0m, Driver.Dec(m, "fee"));
                a.Min = Math.Max(0m, Driver.Dec(m, "min"));
                // Entries without a name are skipped, and an entry without an id takes its name as
                // its id, so two unnamed-id areas with the same name share an id and Find returns
                // the first.
                if (a.Name.Length == 0) continue;
                if (a.Id.Length == 0) a.Id = a.Name;
                list.Add(a);
            }
            return list;
        }

        public static string ToJson(IEnumerable<DeliveryArea> areas)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            if (areas != null)
                foreach (DeliveryArea a in areas)
                {
                    Dictionary<string, object> m = new Dictionary<string, object>();
                    m["id"] = a.Id ?? "";
                    m["name"] = a.Name ?? "";
                    m["fee"] = a.Fee;
                    m["min"] = a.Min;
                    rows.Add(m);
                }
            // A null sequence serializes as an empty list; the fields are written under the same
            // keys that Parse reads.
            return new JavaScriptSerializer().Serialize(rows);
        }

        /// <summary>The area with that id, or null (blank id: null).</summary>
        public static DeliveryArea Find(IEnumerable<DeliveryArea> areas, string id)
        {
            if (areas == null || string.IsNullOrEmpty(id)) return null;
            // Ids are compared exactly, case included, and the first match wins.
            foreach (DeliveryArea a in areas) if (a.Id == id) return a;
            return null;
        }
    }
}
