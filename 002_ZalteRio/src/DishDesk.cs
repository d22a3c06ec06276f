using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Dishes: products sold through a recipe and not prepared ahead. A dish keeps
    /// no stock of its own; what it can still make comes from its ingredients (DishStock),
    /// and stock screens refuse to count or receive it.</summary>
    public static class DishDesk
    {
        /// <summary>Dishes exist while recipes are on (never in cloud mode).</summary>
        public static bool On { get { return !Store.CloudMode && Store.Feature("feat_recipes"); } }

        public static bool IsDish(Product p)
        {
            return p != null && On && !p.PreparedAhead && Recipes.HasRecipe(p);
        }

        /// <summary>What the dish can make from its ingredients; null for anything else.</summary>
        public static DishFigure Figure(Product p)
        {
            return IsDish(p) ? DishStock.Of(Store.Products, p) : null;
        }

        /// <summary>Every dish's figure, by product id.</summary>
        public static Dictionary<string, DishFigure> All()
        {
            Dictionary<string, DishFigure> all = new Dictionary<string, DishFigure>(StringComparer.Ordinal);
            if (!On) return all;
            foreach (Product p in Store.Products)
            {
                if (!IsDish(p) || all.ContainsKey(p.Id)) continue;
                DishFigure f = DishStock.Of(Store.Products, p);
                if (f != null) all[p.Id] = f;
            }
            return all;
        }

        /// <summary>Whether a count is kept: a dish through its ingredients, else its own par.</summary>
        public static bool Tracked(Product p)
        {
            if (p == null) return false;
            DishFigure f = Figure(p);
            return f != null ? f.Tracked : p.Tracked;
        }

        /// <summary>The count shown: what a dish can make, else the stock.</summary>
        public static decimal Shown(Product p)
        {
            if (p == null) return 0m;
            DishFigure f = Figure(p);
            return f != null ? f.CanMake : p.Stock;
        }

        /// <summary>Sold out: a dish whose ingredients cannot make one more, else a tracked
        /// product at or below zero.</summary>
        public static bool Out(Product p)
        {
            if (p == null) return false;
            DishFigure f = Figure(p);
            return f != null ? f.Out : p.OutOfStock;
        }

        /// <summary>Low against the threshold percent.</summary>
        public static bool Low(Product p, int thresholdPercent)
        {
            if (p == null) return false;
            DishFigure f = Figure(p);
            if (f != null) return DishStock.Low(f, thresholdPercent);
            return p.Tracked && (p.OutOfStock || p.StockRatio * 100.0 <= thresholdPercent);
        }

        /// <summary>Refuses a stock count or receipt of a dish, saying why; true when refused.</summary>
        public static bool Refuse(IWin32Window owner, Product p)
        {
            if (!IsDish(p)) return false;
            BigMsg.Info(owner, p.Name + ": " + DishStock.Refusal());
            return true;
        }
    }
}
