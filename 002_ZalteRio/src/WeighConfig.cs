using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// The weighed-goods setup as the settings hold it: the shop's own units (wgt_units), each
    /// product's weighing data (wgt_items), the containers (wgt_containers), the scale barcode
    /// layouts (wgt_layouts, else the one the plain scale-barcode settings describe) and the
    /// one packed-weight labels are printed in (wgt_label_layout), the blend fee product
    /// (wgt_blend_fee), whether blends carry their recipe (wgt_blend_recipe) and the template
    /// applied (wgt_template). The lists are JSON.
    /// </summary>
    public sealed class WeighConfig
    {
        public List<WeighUnit> Units = new List<WeighUnit>();
        public List<Container> Containers = new List<Container>();
        public List<ScaleLayout> Layouts = new List<ScaleLayout>();
        /// <summary>The layout packed-weight labels use; null when there is none.</summary>
        public ScaleLayout LabelLayout;
        public string BlendFeePid = "";
        public bool BlendRecipe;
        public string Template = "";
        readonly Dictionary<string, WeighItem> _items = new Dictionary<string, WeighItem>(StringComparer.Ordinal);

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The setup from the settings in force (Host.Settings).</summary>
        public static WeighConfig FromHost()
        {
            ISettings s = Host.Settings;
            bool scaleCodes = false;
            try { scaleCodes = Host.Features != null && Host.Features.Feature("feat_scale_barcodes"); }
            catch (Exception) { scaleCodes = false; }
            return From(s, scaleCodes);
        }

        /// <summary>The setup from these settings; scaleCodes says whether the plain scale
        /// barcodes are on (their layout stands in when none is stored).</summary>
        public static WeighConfig From(ISettings s, bool scaleCodes)
        {
            WeighConfig c = new WeighConfig();
            if (s == null) return c;
            c.Units = WeighUnits.Parse(s.Get("wgt_units", ""));
            c.Containers = ParseContainers(s.Get("wgt_containers", ""));
            foreach (WeighItem w in ParseItems(s.Get("wgt_items", ""))) c._items[w.Pid] = w;
            c.Layouts = ScaleLayouts.Parse(s.Get("wgt_layouts", ""));
            if (c.Layouts.Count == 0 && scaleCodes)
                c.Layouts.Add(ScaleLayouts.Legacy(s.Get("scale_prefix", "2"), s.Get("scale_format", "price")));
            string label = s.Get("wgt_label_layout", "").Trim();
            c.LabelLayout = c.Layouts.Find(delegate(ScaleLayout l) { return l.Id == label; });
            if (c.LabelLayout == null && c.Layouts.Count > 0) c.LabelLayout = c.Layouts[0];
            c.BlendFeePid = s.Get("wgt_blend_fee", "").Trim();
            string r = s.Get("wgt_blend_recipe", "0").Trim().ToLowerInvariant();
            c.BlendRecipe = r == "1" || r == "true" || r == "yes";
            c.Template = s.Get("wgt_template", "").Trim();
            return c;
        }

        /// <summary>The product's weighing data; an empty entry when it has none.</summary>
        public WeighItem Item(string pid)
        {
            WeighItem w;
            if (pid != null && _items.TryGetValue(pid, out w)) return w;
            return new WeighItem { Pid = pid ?? "" };
        }

        /// <summary>The container with this code, or null.</summary>
        public Container Box(string id)
        {
            if (Fmt.IsBlank(id)) return null;
            return Containers.Find(delegate(Container x) { return string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase); });
        }

        public static List<Container> ParseContainers(string json)
        {
            List<Container> list = new List<Container>();
            foreach (object o in Arr(json))
            {
                Container c = new Container
                {
                    Id = WeighUnits.CleanCode(JsonText.Str(o, "id")),
                    Name = JsonText.Str(o, "name").Trim(),
                    TareGrams = Math.Max(0m, WeighUnits.Dec(JsonText.Str(o, "tare"))),
                    Pid = JsonText.Str(o, "pid").Trim(),
                    Kind = JsonText.Str(o, "kind", "box").Trim()
                };
                if (c.Id.Length == 0 || list.Exists(delegate(Container x) { return x.Id == c.Id; })) continue;
                if (c.Name.Length == 0) c.Name = c.Id;
                list.Add(c);
            }
            return list;
        }

        public static string WriteContainers(IEnumerable<Container> boxes)
        {
            List<object> arr = new List<object>();
            if (boxes != null)
                foreach (Container c in boxes)
                    if (c != null && !Fmt.IsBlank(c.Id))
                        arr.Add(JsonText.Obj().Set("id", c.Id).Set("name", c.Name ?? "").Set("tare", c.TareGrams.ToString(Inv))
                            .Set("pid", c.Pid ?? "").Set("kind", Fmt.IsBlank(c.Kind) ? "box" : c.Kind));
            return JsonText.Write(arr);
        }

        public static List<WeighItem> ParseItems(string json)
        {
            List<WeighItem> list = new List<WeighItem>();
            foreach (object o in Arr(json))
            {
                WeighItem w = new WeighItem
                {
                    Pid = JsonText.Str(o, "pid").Trim(),
                    PieceBase = Math.Max(0m, WeighUnits.Dec(JsonText.Str(o, "piece"))),
                    ShelfDays = Math.Max(0, JsonText.Int(o, "shelf", 0)),
                    Tare = JsonText.Str(o, "tare").Trim(),
                    Pack = JsonText.Str(o, "pack").Trim(),
                    Blend = JsonText.Bool(o, "blend", false)
                };
                foreach (object r in JsonText.Arr(o, "refills"))
                {
                    decimal d = WeighUnits.Dec(Convert.ToString(r, Inv));
                    if (d > 0m && !w.Refills.Contains(d)) w.Refills.Add(d);
                }
                if (w.Pid.Length > 0) list.Add(w);
            }
            return list;
        }

        public static string WriteItems(IDictionary<string, WeighItem> items)
        {
            List<object> arr = new List<object>();
            if (items != null)
                foreach (KeyValuePair<string, WeighItem> kv in items)
                {
                    WeighItem w = kv.Value;
                    if (w == null || w.IsEmpty) continue;
                    List<object> refills = new List<object>();
                    foreach (decimal d in w.Refills) refills.Add(d.ToString(Inv));
                    arr.Add(JsonText.Obj().Set("pid", Fmt.IsBlank(w.Pid) ? kv.Key : w.Pid).Set("piece", w.PieceBase.ToString(Inv))
                        .Set("shelf", w.ShelfDays).Set("tare", w.Tare ?? "").Set("pack", w.Pack ?? "")
                        .Set("refills", refills).Set("blend", w.Blend));
                }
            return JsonText.Write(arr);
        }

        /// <summary>The JSON list a setting holds; empty when it is blank or unreadable.</summary>
        internal static List<object> Arr(string json)
        {
            if (Fmt.IsBlank(json)) return new List<object>();
            try { return JsonText.Parse(json) as List<object> ?? new List<object>(); }
            catch (FormatException) { return new List<object>(); }
        }
    }
}
