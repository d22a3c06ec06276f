using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Units of measure for weighed goods: the built-in ones (kg, g, lb, oz by mass; l, ml by
    /// volume; pc for pieces), the shop's own (WeighUnit, counted in a built-in one), the
    /// names people type for them, their labels, and conversion within a dimension.
    /// </summary>
    public static class WeighUnits
    {
        /// <summary>The built-in unit codes.</summary>
        public static readonly string[] Codes = { "kg", "g", "lb", "oz", "l", "ml", "pc" };

        // How many grams / millilitres one unit holds.
        static readonly Dictionary<string, decimal> Mass = new Dictionary<string, decimal>(StringComparer.Ordinal)
        {
            { "kg", 1000m }, { "g", 1m }, { "lb", 453.59237m }, { "oz", 28.349523125m }
        };
        static readonly Dictionary<string, decimal> Volume = new Dictionary<string, decimal>(StringComparer.Ordinal)
        {
            { "l", 1000m }, { "ml", 1m }
        };

        // The words people write for the built-in units.
        static readonly Dictionary<string, string> Aliases = Build();

        static Dictionary<string, string> Build()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Add(d, "kg", "kg", "kgs", "kilo", "kilos", "kilogram", "kilograms", "كجم", "كغ", "كيلو", "كيلوجرام", "كيلوغرام", "كلغ");
            Add(d, "g", "g", "gr", "grs", "gm", "gms", "gram", "grams", "gramme", "جم", "جرام", "غ", "غرام", "جرامات");
            Add(d, "lb", "lb", "lbs");
            Add(d, "oz", "oz", "ozs", "ounce", "ounces", "أونصة");
            Add(d, "l", "l", "lt", "ltr", "liter", "litre", "liters", "litres", "لتر");
            Add(d, "ml", "ml", "mls", "cc", "millilitre", "milliliter", "مل", "ملل", "مللي", "ملي");
            Add(d, "pc", "pc", "pcs", "piece", "pieces", "ea", "each", "unit", "units", "قطعة", "قطع", "حبة", "حبه", "عدد", "pc.");
            return d;
        }

        static void Add(Dictionary<string, string> d, string code, params string[] words)
        {
            foreach (string w in words) d[w] = code;
        }

        /// <summary>The shop's own unit with this code, or null.</summary>
        public static WeighUnit Custom(string code, IEnumerable<WeighUnit> units)
        {
            if (string.IsNullOrEmpty(code) || units == null) return null;
            foreach (WeighUnit u in units)
                if (u != null && string.Equals(u.Code, code, StringComparison.OrdinalIgnoreCase)) return u;
            return null;
        }

        /// <summary>The unit code a written unit stands for: a built-in word, a shop unit's code
        /// or name; "" when none.</summary>
        public static string Find(string word, IEnumerable<WeighUnit> units)
        {
            string w = (word ?? "").Trim().TrimEnd('.').Trim();
            if (w.Length == 0) return "";
            string code;
            if (Aliases.TryGetValue(w, out code)) return code;
            if (units != null)
                foreach (WeighUnit u in units)
                    if (u != null && (string.Equals(u.Code, w, StringComparison.OrdinalIgnoreCase) || string.Equals(u.Name, w, StringComparison.CurrentCultureIgnoreCase)))
                        return u.Code;
            return "";
        }

        /// <summary>"mass", "volume", "count", or "" for an unknown code.</summary>
        public static string Dimension(string code, IEnumerable<WeighUnit> units)
        {
            if (string.IsNullOrEmpty(code)) return "";
            if (Mass.ContainsKey(code)) return "mass";
            if (Volume.ContainsKey(code)) return "volume";
            if (code == "pc") return "count";
            WeighUnit u = Custom(code, units);
            if (u == null || u.Base == null) return "";
            if (Mass.ContainsKey(u.Base)) return "mass";
            if (Volume.ContainsKey(u.Base)) return "volume";
            if (u.Base == "pc") return "count";
            return "";
        }

        /// <summary>A unit measured by weight or volume (not pieces, not unknown).</summary>
        public static bool Measured(string code, IEnumerable<WeighUnit> units)
        {
            string d = Dimension(code, units);
            return d == "mass" || d == "volume";
        }

        /// <summary>One unit in grams (mass), millilitres (volume) or pieces; 0 when unknown.</summary>
        public static decimal InBase(string code, IEnumerable<WeighUnit> units)
        {
            if (string.IsNullOrEmpty(code)) return 0m;
            decimal f;
            if (Mass.TryGetValue(code, out f) || Volume.TryGetValue(code, out f)) return f;
            if (code == "pc") return 1m;
            WeighUnit u = Custom(code, units);
            if (u == null || u.Factor <= 0m) return 0m;
            decimal b;
            if (Mass.TryGetValue(u.Base, out b) || Volume.TryGetValue(u.Base, out b)) return u.Factor * b;
            if (u.Base == "pc") return u.Factor;
            return 0m;
        }

        /// <summary>Converts a quantity between two units of one dimension; false (and the
        /// quantity unchanged) when they measure different things.</summary>
        public static bool Convert(decimal qty, string from, string to, IEnumerable<WeighUnit> units, out decimal result)
        {
            result = qty;
            if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) return true;
            string df = Dimension(from, units), dt = Dimension(to, units);
            if (df.Length == 0 || df != dt) return false;
            decimal a = InBase(from, units), b = InBase(to, units);
            if (a <= 0m || b <= 0m) return false;
            result = qty * a / b;
            return true;
        }

        /// <summary>A unit's name as shown: the shop's own name for its units, the built-in
        /// unit's text in the language (null = the till's), else the code.</summary>
        public static string Label(string code, string locale, IEnumerable<WeighUnit> units)
        {
            if (string.IsNullOrEmpty(code)) return "";
            WeighUnit u = Array.IndexOf(Codes, code) >= 0 ? null : Custom(code, units);
            if (u != null) return Fmt.IsBlank(u.Name) ? u.Code : u.Name;
            string key = "wgt_unit_" + code;
            string t = locale == null ? L.T(key) : L.GetIn(key, locale);
            return t == key ? code : t;
        }

        /// <summary>A unit code as stored: lower case letters and digits, at most 12.</summary>
        public static string CleanCode(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in (text ?? "").Trim().ToLowerInvariant())
                if (char.IsLetterOrDigit(ch) && sb.Length < 12) sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>The shop's units from their setting text (a JSON list of
        /// {code, name, base, factor}); unreadable entries are left out.</summary>
        public static List<WeighUnit> Parse(string json)
        {
            List<WeighUnit> list = new List<WeighUnit>();
            foreach (object o in WeighConfig.Arr(json))
            {
                WeighUnit u = new WeighUnit
                {
                    Code = CleanCode(JsonText.Str(o, "code")),
                    Name = JsonText.Str(o, "name").Trim(),
                    Base = (JsonText.Str(o, "base", "g") ?? "g").Trim().ToLowerInvariant(),
                    Factor = Dec(JsonText.Str(o, "factor"))
                };
                if (u.Code.Length == 0 || u.Factor <= 0m || Array.IndexOf(Codes, u.Code) >= 0) continue;
                if (!Mass.ContainsKey(u.Base) && !Volume.ContainsKey(u.Base) && u.Base != "pc") continue;
                if (Custom(u.Code, list) != null) continue;
                list.Add(u);
            }
            return list;
        }

        public static string Write(IEnumerable<WeighUnit> units)
        {
            List<object> arr = new List<object>();
            if (units != null)
                foreach (WeighUnit u in units)
                    if (u != null && !Fmt.IsBlank(u.Code))
                        arr.Add(JsonText.Obj().Set("code", u.Code).Set("name", u.Name ?? "").Set("base", u.Base ?? "g")
                            .Set("factor", u.Factor.ToString(CultureInfo.InvariantCulture)));
            return JsonText.Write(arr);
        }

        internal static decimal Dec(string s)
        {
            decimal d;
            return decimal.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }
    }
}
