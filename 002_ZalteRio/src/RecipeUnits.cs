using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>Units a recipe quantity may be written in, and turning them into the ingredient's own stock unit:
    /// weight (mg, g, kg, oz, lb), volume (ml, cl, l, tsp, tbsp, cup, fl oz), count (pc, dozen) and the
    /// ingredient's pack (its units per pack).</summary>
    public static class RecipeUnits
    {
        static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, decimal> Mass = new Dictionary<string, decimal>();
        static readonly Dictionary<string, decimal> Volume = new Dictionary<string, decimal>();
        static readonly Dictionary<string, decimal> Count = new Dictionary<string, decimal>();

        static RecipeUnits()
        {
            Alias("pc", "pc", "pcs", "piece", "pieces", "unit", "units", "ea", "each", "قطعة", "قطع", "حبة", "حبه", "عدد");
            Alias("dozen", "dozen", "dz", "doz", "دستة", "درزن");
            Alias("g", "g", "gm", "gms", "gr", "gram", "grams", "gramme", "grammes", "جم", "جرام", "غرام", "غ", "جرامات");
            Alias("kg", "kg", "kgs", "kilo", "kilos", "kilogram", "kilograms", "كجم", "كيلو", "كغ", "كيلوجرام", "كيلوغرام");
            Alias("mg", "mg", "milligram", "milligrams", "ملجم", "مجم");
            Alias("oz", "oz", "ounce", "ounces", "أونصة", "اونصة", "أوقية");
            Alias("lb", "lb", "lbs", "pound", "pounds", "رطل");
            Alias("ml", "ml", "milliliter", "millilitre", "milliliters", "millilitres", "مل", "ملل", "مللي", "ملي");
            Alias("cl", "cl", "centiliter", "centilitre", "سنتيلتر");
            Alias("l", "l", "lt", "ltr", "liter", "litre", "liters", "litres", "لتر", "ل");
            Alias("tsp", "tsp", "teaspoon", "teaspoons", "ملعقة صغيرة");
            Alias("tbsp", "tbsp", "tablespoon", "tablespoons", "ملعقة كبيرة");
            Alias("cup", "cup", "cups", "كوب", "كوبة");
            Alias("floz", "floz", "fl oz", "fl.oz", "fluid ounce", "fluid ounces");
            Alias("pack", "pack", "packs", "pk", "box", "boxes", "carton", "cartons", "علبة", "كرتونة", "باكيت", "عبوة", "باكو");
            Mass["mg"] = 0.001m; Mass["g"] = 1m; Mass["kg"] = 1000m; Mass["oz"] = 28.349523125m; Mass["lb"] = 453.59237m;
            Volume["ml"] = 1m; Volume["cl"] = 10m; Volume["l"] = 1000m; Volume["tsp"] = 4.92892159375m;
            Volume["tbsp"] = 14.78676478125m; Volume["cup"] = 240m; Volume["floz"] = 29.5735295625m;
            Count["pc"] = 1m; Count["dozen"] = 12m;
        }

        static void Alias(string canon, params string[] names)
        {
            foreach (string n in names) Names[n] = canon;
        }

        /// <summary>The one spelling of a unit: "Grams", "gr" and "جرام" are "g"; no unit is a piece ("pc").
        /// A unit it doesn't know comes back trimmed and in lower case.</summary>
        public static string Canon(string unit)
        {
            string u = (unit ?? "").Trim().TrimEnd('.');
            if (u.Length == 0) return "pc";
            string c;
            if (Names.TryGetValue(u, out c)) return c;
            string squeezed = u.Replace(" ", "");
            if (Names.TryGetValue(squeezed, out c)) return c;
            return u.ToLowerInvariant();
        }

        /// <summary>The unit as shown in the recipe lists (its one spelling).</summary>
        public static string Label(string unit)
        {
            string c = Canon(unit);
            if (Mass.ContainsKey(c) || Volume.ContainsKey(c) || Count.ContainsKey(c) || c == "pack") return c == "floz" ? "fl oz" : c;
            return (unit ?? "").Trim();
        }

        static Dictionary<string, decimal> Dimension(string canon)
        {
            if (Mass.ContainsKey(canon)) return Mass;
            if (Volume.ContainsKey(canon)) return Volume;
            if (Count.ContainsKey(canon)) return Count;
            return null;
        }

        /// <summary><paramref name="qty"/> in <paramref name="from"/> as a quantity of the stock unit
        /// <paramref name="to"/>. A blank "from" is already the stock unit. A pack is <paramref name="perPack"/>
        /// stock units (none when the stock has no pack). False when there is no way from one to the other
        /// (grams of a stock counted in pieces); <paramref name="result"/> is then the quantity unchanged.</summary>
        public static bool Convert(decimal qty, string from, string to, decimal perPack, out decimal result)
        {
            result = qty;
            if (Fmt.IsBlank(from)) return true;
            string f = Canon(from), t = Canon(to);
            if (f == t) return true;
            if (f == "pack")
            {
                if (perPack <= 0m) return false;
                result = qty * perPack;
                return true;
            }
            if (t == "pack")
            {
                decimal pieces;
                if (perPack <= 0m || !Convert(qty, from, "pc", 0m, out pieces)) return false;
                result = pieces / perPack;
                return true;
            }
            Dictionary<string, decimal> df = Dimension(f), dt = Dimension(t);
            if (df == null || df != dt) return false;
            result = qty * df[f] / dt[t];
            return true;
        }

        /// <summary>The units a recipe line may use for a stock kept in <paramref name="unit"/>: the stock's own
        /// first, then the others of its kind, then its pack when it has one.</summary>
        public static List<string> Choices(string unit, decimal perPack)
        {
            List<string> list = new List<string>();
            string own = Canon(unit);
            list.Add(Fmt.IsBlank(unit) ? own : (Dimension(own) != null || own == "pack" ? own : unit.Trim()));
            Dictionary<string, decimal> dim = Dimension(own);
            if (dim != null)
                foreach (string u in dim.Keys) if (u != own) list.Add(u);
            if (perPack > 0m && own != "pack") list.Add("pack");
            return list;
        }
    }
}
