/*
 * Reads and writes the delivery drivers kept as a JSON list, and holds the lenient helpers Rows,
 * Str and Dec that DeliveryArea also uses to read such lists. Parsing does not throw on bad data:
 * a broken document gives no rows, missing or unreadable fields give empty strings or 0, and
 * entries without a name are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace ZalteRio
{
    /// <summary>A delivery driver, kept in the setting dlv_drivers as a JSON list.</summary>
    public class Driver
    {
        public string Id = "";
        public string Name = "";
        public string Phone = "";
        /// <summary>The change float the driver takes out; expected back at settlement.</summary>
        public decimal Float;
        /// <summary>"rider" (an outside rider) or "staff".</summary>
        public string Kind = "staff";
        public bool Active = true;

        /// <summary>The drivers in the setting; a blank or broken setting gives an empty list, entries
        /// without a name are skipped.</summary>
        public static List<Driver> Parse(string json)
        {
            List<Driver> list = new List<Driver>();
            foreach (IDictionary<string, object> m in Rows(json))
            {
                Driver d = new Driver();
                d.Id = Str(m, "id");
                d.Name = Str(m, "name");
                d.Phone = Str(m, "phone");
                d.Float = Math.Max(0m, Dec(m, "float"));
                // Any kind other than rider, including a missing one, becomes staff; ToJson
                // applies the same rule.
                d.Kind = Str(m, "kind") == "rider" ? "rider" : "staff";
                object a;
                // Only an explicit JSON false deactivates a driver; a missing field, or a value
                // that is not a boolean such as the string "false", leaves the driver active.
                d.Active = !m.TryGetValue("active", out a) || !(a is bool) || (bool)a;
                if (d.Name.Length == 0) continue;
                // A missing id falls back to the name.
                if (d.Id.Length == 0) d.Id = d.Name;
                list.Add(d);
            }
            return list;
        }

        public static string ToJson(IEnumerable<Driver> drivers)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            if (drivers != null)
                foreach (Driver d in drivers)
                {
                    Dictionary<string, object> m = new Dictionary<string, object>();
                    m["id"] = d.Id ?? "";
                    m["name"] = d.Name ?? "";
                    m["phone"] = d.Phone ?? "";
                    m["float"] = d.Float;
                    m["kind"] = d.Kind == "rider" ? "rider" : "staff";
                    m["active"] = d.Active;
                    rows.Add(m);
                }
            // A null sequence gives an empty JSON list.
            return new JavaScriptSerializer().Serialize(rows);
        }

        /// <summary>The driver with that id, or null (blank id: null).</summary>
        public static Driver Find(IEnumerable<Driver> drivers, string id)
        {
            if (drivers == null || string.IsNullOrEmpty(id)) return null;
            // Ids are compared exactly, case included, and the first match wins.
            foreach (Driver d in drivers) if (d.Id == id) return d;
            return null;
        }

        /// <summary>The objects of a setting kept as a JSON list; a blank or broken setting gives none.</summary>
        internal static List<IDictionary<string, object>> Rows(string json)
        {
            List<IDictionary<string, object>> rows = new List<IDictionary<string, object>>();
            if (string.IsNullOrWhiteSpace(json)) return rows;
            object root;
            // Any deserialization error gives an empty list rather than an exception.
            try { root = new JavaScriptSerializer().DeserializeObject(json); }
            catch (Exception) { return rows; }
            IEnumerable items = root as IEnumerable;
            // A string is also enumerable, so it is excluded; a single JSON object comes back as a
            // dictionary whose entries are not dictionaries, so it yields no rows either.
            if (items == null || root is string) return rows;
            foreach (object item in items)
            {
                IDictionary<string, object> m = item as IDictionary<string, object>;
                // List items that are not objects are skipped.
                if (m != null) rows.Add(m);
            }
            return rows;
        }

        internal static string Str(IDictionary<string, object> m, string key)
        {
            object v;
            if (!m.TryGetValue(key, out v) || v == null) return "";
            // Non-string values are written in invariant form, so a JSON number 5 gives "5", and
            // the result is trimmed.
            return Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
        }

        internal static decimal Dec(IDictionary<string, object> m, string key)
        {
            object v;
            if (!m.TryGetValue(key, out v) || v == null) return 0m;
            try
            {
                if (v is string)
                {
                    decimal d;
                    // Text is parsed with invariant number rules, which allow a sign, thousands
                    // commas and a decimal point, so "1,234.50" gives 1234.50; text that does not
                    // parse gives 0.
                    return decimal.TryParse((string)v, NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : 0m;
                }
                // JSON numbers arrive as numeric types and are converted directly; a value that
                // cannot be converted, or is out of range, gives 0 through the catch below.
                return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
            }
            catch (Exception) { return 0m; }
        }
    }
}
