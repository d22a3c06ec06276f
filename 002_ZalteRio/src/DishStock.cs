using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// A dish's stock worked out from its ingredients: what one dish takes (through the recipes,
    /// an ingredient prepared ahead counting as itself), and how many the tracked ingredients
    /// on the shelf allow. The dish's own stored count is never used.
    /// </summary>
    public static class DishStock
    {
        /// <summary>The dish's figure; null when the product has no recipe or is prepared
        /// ahead (it keeps a count of its own).</summary>
        public static DishFigure Of(IList<Product> products, Product dish)
        {
            if (dish == null || dish.PreparedAhead || !Recipes.HasRecipe(dish)) return null;
            DishFigure f = new DishFigure { Dish = dish };
            decimal best = decimal.MaxValue;
            foreach (RecipeNeed n in Recipes.Effect(products ?? new List<Product>(), dish, 1m, "", true))
            {
                if (n.Product == null || n.Product == dish || n.Product.Id == dish.Id || !n.Product.Tracked || n.Qty <= 0m) continue;
                decimal can = Math.Max(0m, n.Product.Stock) / n.Qty;
                if (can < best) { best = can; f.Limit = n.Product; }
                f.Tracked = true;
            }
            if (!f.Tracked) return f;
            f.CanMake = dish.Fractional ? Math.Floor(best * 1000m) / 1000m : Math.Floor(best);
            return f;
        }

        /// <summary>The figure against the dish's par: 1 without a par (0 when out).</summary>
        public static double Ratio(DishFigure d)
        {
            if (d == null) return 1.0;
            if (d.Out) return 0.0;
            if (d.Dish == null || d.Dish.Par <= 0m) return 1.0;
            return (double)(d.CanMake / d.Dish.Par);
        }

        /// <summary>Low: out, or at or under the threshold percent of the dish's par.</summary>
        public static bool Low(DishFigure d, int thresholdPercent)
        {
            if (d == null || !d.Tracked) return false;
            if (d.Out) return true;
            return d.Dish != null && d.Dish.Par > 0m && Ratio(d) * 100.0 <= thresholdPercent;
        }

        /// <summary>The active dishes that are low, lowest first; none while dishes are off.</summary>
        public static List<DishFigure> LowDishes(IList<Product> products, bool on, int thresholdPercent)
        {
            List<DishFigure> list = new List<DishFigure>();
            if (!on || products == null) return list;
            foreach (Product p in products)
            {
                if (p == null || !p.Active || p.PreparedAhead || !Recipes.HasRecipe(p)) continue;
                DishFigure f = Of(products, p);
                if (f != null && Low(f, thresholdPercent)) list.Add(f);
            }
            list.Sort(delegate(DishFigure a, DishFigure b)
            {
                int c = Ratio(a).CompareTo(Ratio(b));
                return c != 0 ? c : string.Compare(a.Dish.Name, b.Dish.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return list;
        }

        /// <summary>Why a dish's stock cannot be received, set or counted.</summary>
        public static string Refusal() { return L.T("dish_refusal"); }

        /// <summary>The figure in words: how many can be made and what limits it.</summary>
        public static string Line(DishFigure d)
        {
            if (d == null) return "";
            if (!d.Tracked) return L.T("dish_from_ingredients") + ": " + L.T("dish_untracked");
            string s = L.T("dish_can_make", Fmt.Qty(d.CanMake, d.Dish != null ? d.Dish.Unit : ""));
            if (d.Limit != null) s += "  ·  " + L.T("dish_limit", d.Limit.Name);
            return s;
        }

        /// <summary>The count the dish still holds from before it was a dish ("" when none):
        /// it is kept but not used.</summary>
        public static string OldLine(DishFigure d)
        {
            if (d == null || d.Dish == null || d.Dish.Stock == 0m) return "";
            return L.T("dish_old_stock", Fmt.Qty(d.Dish.Stock, d.Dish.Unit));
        }
    }
}
