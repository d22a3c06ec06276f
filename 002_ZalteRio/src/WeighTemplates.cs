using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Ready weighing setups for the kinds of shop that sell by weight or volume: the
    /// containers they fill, the units they count in, whether blends carry their recipe, and
    /// a scale barcode layout for packed labels. Applying one writes its settings (see
    /// WeighSettingsForm); the store types of the same name carry it in their profile.
    /// Container names are texts (words, null = the till's language).
    /// </summary>
    public static class WeighTemplates
    {
        public static readonly string[] Keys = { "spices", "roastery", "sweets", "perfume", "butcher", "bulk" };

        /// <summary>The settings the template writes; empty for an unknown template.</summary>
        public static List<KeyValuePair<string, string>> Settings(string id, Func<string, string> words)
        {
            List<KeyValuePair<string, string>> s = new List<KeyValuePair<string, string>>();
            if (Array.IndexOf(Keys, id) < 0) return s;
            Func<string, string> t = words ?? (Func<string, string>)L.T;
            List<Container> boxes = new List<Container>();
            List<WeighUnit> units = new List<WeighUnit>();
            bool recipe = false;
            ScaleLayout label = ScaleLayouts.Preset("21-i5-v5-price");
            switch (id)
            {
                case "spices":
                    boxes.Add(Box("bag", t("wgt_box_bag"), 4m, "bag"));
                    boxes.Add(Box("jar", t("wgt_box_jar"), 150m, "jar"));
                    recipe = true;
                    break;
                case "roastery":
                    boxes.Add(Box("bag250", t("wgt_box_bag") + " 250", 8m, "bag"));
                    boxes.Add(Box("bag500", t("wgt_box_bag") + " 500", 12m, "bag"));
                    boxes.Add(Box("bag1k", t("wgt_box_bag") + " 1000", 18m, "bag"));
                    recipe = true;
                    break;
                case "sweets":
                    boxes.Add(Box("small", t("wgt_box_small"), 60m, "box"));
                    boxes.Add(Box("large", t("wgt_box_large"), 120m, "box"));
                    boxes.Add(Box("tray", t("wgt_box_tray"), 200m, "tray"));
                    break;
                case "perfume":
                    foreach (int ml in new[] { 3, 6, 12, 30, 50, 100 })
                        boxes.Add(Box("b" + ml.ToString(Fmt.Inv), t("wgt_box_bottle") + " " + ml.ToString(Fmt.Inv) + " ml", 0m, "bottle"));
                    units.Add(new WeighUnit { Code = "tola", Name = t("wgt_unit_tola"), Base = "ml", Factor = 12m });
                    recipe = true;
                    label = null;
                    break;
                case "butcher":
                    boxes.Add(Box("tray", t("wgt_box_tray"), 15m, "tray"));
                    boxes.Add(Box("bag", t("wgt_box_bag"), 3m, "bag"));
                    label = ScaleLayouts.Preset("2-i6-v5-price");
                    break;
                case "bulk":
                    boxes.Add(Box("bag", t("wgt_box_bag"), 4m, "bag"));
                    boxes.Add(Box("jar", t("wgt_box_jar"), 150m, "jar"));
                    break;
            }
            s.Add(new KeyValuePair<string, string>("feat_weight", "1"));
            s.Add(new KeyValuePair<string, string>("feat_decimal_qty", "1"));
            s.Add(new KeyValuePair<string, string>("wgt_template", id));
            s.Add(new KeyValuePair<string, string>("wgt_containers", WeighConfig.WriteContainers(boxes)));
            s.Add(new KeyValuePair<string, string>("wgt_units", WeighUnits.Write(units)));
            s.Add(new KeyValuePair<string, string>("wgt_blend_recipe", recipe ? "1" : "0"));
            s.Add(new KeyValuePair<string, string>("wgt_layouts", label != null ? ScaleLayouts.Write(new List<ScaleLayout> { label }) : ""));
            s.Add(new KeyValuePair<string, string>("wgt_label_layout", label != null ? label.Id : ""));
            return s;
        }

        /// <summary>The weighing settings a store type carries: its template's when a template
        /// has the type's name (the butcher's included), else none.</summary>
        public static List<KeyValuePair<string, string>> ShopTypeProfile(string storeType, Func<string, string> words)
        {
            return Settings(storeType ?? "", words);
        }

        static Container Box(string id, string name, decimal tare, string kind)
        {
            return new Container { Id = id, Name = name, TareGrams = tare, Kind = kind };
        }
    }
}
