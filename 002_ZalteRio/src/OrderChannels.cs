using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace ZalteRio
{
    /// <summary>The shop's order channels: the built-in ones for its country, with what the shop changed
    /// or added kept in the setting dlv_channels (JSON).</summary>
    public static class OrderChannels
    {
        /// <summary>The shop's own channels, then the food apps of the country (off until the shop turns them on).</summary>
        static List<OrderChannel> Defaults(CountryProfile country)
        {
            List<OrderChannel> l = new List<OrderChannel>();
            l.Add(Own("phone", "Phone", "هاتف", true));
            l.Add(Own("whatsapp", "WhatsApp", "واتساب", true));
            l.Add(Own("web", "Website", "الموقع", false));
            string code = country == null ? "" : (country.Code ?? "").Trim().ToUpperInvariant();
            switch (code)
            {
                case "SA":
                    l.Add(App("hungerstation", "HungerStation", "هنقرستيشن"));
                    l.Add(App("jahez", "Jahez", "جاهز"));
                    l.Add(App("mrsool", "Mrsool", "مرسول"));
                    l.Add(App("toyou", "ToYou", "تويو"));
                    break;
                case "AE":
                    l.Add(App("talabat", "Talabat", "طلبات"));
                    l.Add(App("deliveroo", "Deliveroo", "ديليفرو"));
                    l.Add(App("careem", "Careem", "كريم"));
                    l.Add(App("noon", "Noon Food", "نون فود"));
                    break;
                default:
                    l.Add(App("talabat", "Talabat", "طلبات"));
                    l.Add(App("elmenus", "elmenus", "المنيوز"));
                    break;
            }
            return l;
        }

        static OrderChannel Own(string code, string en, string ar, bool active)
        {
            return new OrderChannel { Code = code, NameEn = en, NameAr = ar, App = false, AppCollects = false, Active = active };
        }

        static OrderChannel App(string code, string en, string ar)
        {
            return new OrderChannel { Code = code, NameEn = en, NameAr = ar, App = true, AppCollects = true, Active = false };
        }

        /// <summary>The country's built-in channels overlaid with the saved setting (same code: the saved one
        /// wins; other saved codes are the shop's own, added after).</summary>
        public static List<OrderChannel> Load(CountryProfile country, string setting)
        {
            List<OrderChannel> list = Defaults(country);
            foreach (IDictionary<string, object> m in Driver.Rows(setting))
            {
                string code = Driver.Str(m, "code");
                if (code.Length == 0) continue;
                OrderChannel c = Find(list, code);
                if (c == null)
                {
                    c = new OrderChannel { Code = code, App = true };
                    list.Add(c);
                }
                object v;
                if (m.ContainsKey("name")) c.Name = Driver.Str(m, "name");
                if (m.TryGetValue("app", out v) && v is bool) c.App = (bool)v;
                if (m.ContainsKey("comm")) c.Commission = Math.Max(0m, Math.Min(100m, Driver.Dec(m, "comm")));
                if (m.TryGetValue("collects", out v) && v is bool) c.AppCollects = (bool)v;
                if (m.TryGetValue("active", out v) && v is bool) c.Active = (bool)v;
                if (!c.App) c.AppCollects = false;
            }
            return list;
        }

        /// <summary>The setting for these channels: every channel that is the shop's own or differs from the
        /// country's built-in one; an untouched built-in channel is left out.</summary>
        public static string ToSetting(CountryProfile country, IEnumerable<OrderChannel> channels)
        {
            List<OrderChannel> defaults = Defaults(country);
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            if (channels != null)
                foreach (OrderChannel c in channels)
                {
                    if (c == null || Fmt.IsBlank(c.Code)) continue;
                    OrderChannel d = Find(defaults, c.Code);
                    if (d != null && (c.Name ?? "") == d.Name && c.App == d.App && c.AppCollects == d.AppCollects
                        && c.Commission == d.Commission && c.Active == d.Active) continue;
                    Dictionary<string, object> m = new Dictionary<string, object>();
                    m["code"] = c.Code;
                    m["name"] = c.Name ?? "";
                    m["app"] = c.App;
                    m["comm"] = c.Commission;
                    m["collects"] = c.App && c.AppCollects;
                    m["active"] = c.Active;
                    rows.Add(m);
                }
            return new JavaScriptSerializer().Serialize(rows);
        }

        /// <summary>The channel with that code (case ignored), or null.</summary>
        public static OrderChannel Find(IEnumerable<OrderChannel> channels, string code)
        {
            if (channels == null || string.IsNullOrEmpty(code)) return null;
            foreach (OrderChannel c in channels)
                if (string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        /// <summary>A code for a channel the shop adds: its name in lower-case letters and digits
        /// ("My App" -> "myapp"), "ch" when nothing is left, with 2, 3... added until no channel has it.</summary>
        public static string NewCode(IEnumerable<OrderChannel> channels, string name)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in (name ?? "").ToLowerInvariant())
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
            string stem = sb.Length == 0 ? "ch" : (sb.Length > 24 ? sb.ToString(0, 24) : sb.ToString());
            string code = stem;
            for (int i = 2; Find(channels, code) != null; i++) code = stem + i.ToString(Fmt.Inv);
            return code;
        }

        /// <summary>A new order of that type on that channel: status new, no fee yet, the app's
        /// collection and commission when the channel is an app.</summary>
        public static OrderInfo Start(IEnumerable<OrderChannel> channels, string type, string channel)
        {
            OrderInfo o = new OrderInfo();
            o.Type = Array.IndexOf(OrderTypes.All, type) >= 0 ? type : "delivery";
            OrderChannel c = Find(channels, channel);
            o.Channel = c != null ? c.Code : (channel ?? "");
            o.AppCollects = c != null && c.App && c.AppCollects;
            o.Commission = c != null && c.App ? c.Commission : 0m;
            o.Status = "new";
            o.Fee = 0m;
            return o;
        }
    }
}
