using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>Recipes: what one unit of a finished product takes of other products, and the
    /// modifier options that change it. The recipe is kept on the product as text:
    /// <c>yield:Y;productId:qty[:unit];...</c> (the yield only when it is not 1), the
    /// exceptions as <c>option|productId|x1.5|;option|*|+2|oz</c> ("*" = every line).</summary>
    public static class Recipes
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        const int MaxDepth = 8;

        #region Text

        public static List<RecipeLine> Parse(string text)
        {
            decimal yield = 1m;
            return Parse(text, ref yield);
        }

        /// <summary>The recipe's lines; <paramref name="yield"/> is set to how many units the
        /// recipe makes (1 when the text does not say). Unreadable parts are skipped.</summary>
        public static List<RecipeLine> Parse(string text, ref decimal yield)
        {
            List<RecipeLine> lines = new List<RecipeLine>();
            yield = 1m;
            if (string.IsNullOrEmpty(text)) return lines;
            foreach (string raw in text.Split(';'))
            {
                string part = raw.Trim();
                if (part.Length == 0) continue;
                string[] f = part.Split(':');
                if (f[0].Trim() == "yield" && f.Length > 1)
                {
                    decimal y;
                    if (decimal.TryParse(f[1].Trim(), NumberStyles.Number, Inv, out y) && y > 0m) yield = y;
                    continue;
                }
                if (f.Length < 2) continue;
                decimal q;
                if (!decimal.TryParse(f[1].Trim(), NumberStyles.Number, Inv, out q)) continue;
                RecipeLine l = new RecipeLine();
                l.ProductId = f[0].Trim();
                l.Qty = q;
                l.Unit = f.Length > 2 ? f[2].Trim() : "";
                if (l.ProductId.Length > 0) lines.Add(l);
            }
            return lines;
        }

        public static string Format(IEnumerable<RecipeLine> lines, decimal yield)
        {
            List<string> parts = new List<string>();
            if (yield > 0m && yield != 1m) parts.Add("yield:" + yield.ToString("0.####", Inv));
            if (lines != null)
                foreach (RecipeLine l in lines)
                {
                    if (l == null || string.IsNullOrEmpty(l.ProductId)) continue;
                    string unit = Safe(l.Unit);
                    parts.Add(Safe(l.ProductId) + ":" + l.Qty.ToString("0.######", Inv) + (unit.Length > 0 ? ":" + unit : ""));
                }
            return string.Join(";", parts.ToArray());
        }

        public static List<RecipeDelta> ParseMods(string text)
        {
            List<RecipeDelta> list = new List<RecipeDelta>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (string raw in text.Split(';'))
            {
                string[] f = raw.Split('|');
                if (f.Length < 3) continue;
                string v = f[2].Trim();
                if (v.Length < 2) continue;
                bool multiply = v[0] == 'x' || v[0] == '×' || v[0] == '*';
                decimal value;
                string num = multiply ? v.Substring(1) : v;
                if (!decimal.TryParse(num.Trim(), NumberStyles.Number, Inv, out value)) continue;
                RecipeDelta d = new RecipeDelta();
                d.Option = f[0].Trim();
                d.ProductId = f[1].Trim();
                d.Multiply = multiply;
                d.Value = value;
                d.Unit = f.Length > 3 ? f[3].Trim() : "";
                if (d.Option.Length > 0 && d.ProductId.Length > 0) list.Add(d);
            }
            return list;
        }

        public static string FormatMods(IEnumerable<RecipeDelta> deltas)
        {
            List<string> parts = new List<string>();
            if (deltas != null)
                foreach (RecipeDelta d in deltas)
                {
                    if (d == null || string.IsNullOrEmpty(d.Option) || string.IsNullOrEmpty(d.ProductId)) continue;
                    string v = d.Multiply ? "x" + d.Value.ToString("0.######", Inv)
                        : (d.Value >= 0m ? "+" : "") + d.Value.ToString("0.######", Inv);
                    parts.Add(Safe(d.Option) + "|" + Safe(d.ProductId) + "|" + v + "|" + Safe(d.Unit));
                }
            return string.Join(";", parts.ToArray());
        }

        static string Safe(string s)
        {
            return (s ?? "").Replace(";", ",").Replace("|", "/").Replace(":", ".").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        }
        #endregion

        #region Questions

        public static bool HasRecipe(Product p)
        {
            return p != null && !string.IsNullOrEmpty(p.Recipe) && Parse(p.Recipe).Count > 0;
        }

        /// <summary>With recipes on, ingredients are stock only: the till does not sell them.</summary>
        public static bool HiddenFromTill(Product p, bool recipesOn)
        {
            return recipesOn && p != null && p.Ingredient;
        }

        /// <summary>What a recipe may be drawn from: every product but the one being edited and
        /// its variants, by name.</summary>
        public static List<Product> Candidates(IEnumerable<Product> products, string selfId)
        {
            List<Product> list = new List<Product>();
            if (products == null) return list;
            foreach (Product p in products)
            {
                if (p == null || p.Id == selfId) continue;
                if (p.IsVariant && p.Parent.Trim() == selfId) continue;
                list.Add(p);
            }
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            return list;
        }
        #endregion

        #region Amounts

        static Product Find(IEnumerable<Product> products, string id)
        {
            return ProductRules.FindById(products, id);
        }

        /// <summary>A line's quantity in the ingredient's own stock unit.</summary>
        static decimal InStockUnit(decimal qty, string unit, Product ingredient)
        {
            if (ingredient == null || string.IsNullOrEmpty(unit) || unit.Trim().Length == 0) return qty;
            decimal inBase;
            if (RecipeUnits.Convert(qty, unit, ingredient.Unit, ingredient.UnitsPerPack, out inBase)) return inBase;
            return qty;
        }

        /// <summary>The options chosen on a line, from its modifiers text.</summary>
        static List<string> Chosen(string modifiers)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrEmpty(modifiers)) return list;
            foreach (string part in modifiers.Split(new[] { ',', '،', '+', ';' }))
            {
                string t = part.Trim();
                if (t.Length > 0) list.Add(t);
            }
            return list;
        }

        /// <summary>The recipe's lines for one unit, in each ingredient's stock unit, with the
        /// chosen options' exceptions applied.</summary>
        static List<RecipeNeed> PerUnit(IEnumerable<Product> products, Product p, string modifiers)
        {
            decimal yield = 1m;
            List<RecipeLine> lines = Parse(p.Recipe, ref yield);
            if (yield <= 0m) yield = 1m;
            List<RecipeDelta> deltas = ParseMods(p.RecipeMods);
            List<string> chosen = Chosen(modifiers);
            List<RecipeNeed> needs = new List<RecipeNeed>();
            foreach (RecipeLine l in lines)
            {
                Product q = Find(products, l.ProductId);
                if (q == null) continue;
                decimal amount = InStockUnit(l.Qty, l.Unit, q);
                foreach (RecipeDelta d in deltas)
                {
                    if (d.ProductId != "*" && d.ProductId != l.ProductId) continue;
                    if (!chosen.Exists(c => string.Equals(c, d.Option, StringComparison.OrdinalIgnoreCase))) continue;
                    if (d.Multiply) amount = amount * d.Value;
                    else amount += InStockUnit(d.Value, string.IsNullOrEmpty(d.Unit) ? l.Unit : d.Unit, q);
                }
                if (amount < 0m) amount = 0m;
                needs.Add(new RecipeNeed(q, amount / yield));
            }
            return needs;
        }

        /// <summary>What selling <paramref name="qty"/> of a product takes from stock. Without
        /// recipes, for a product without one, or for one prepared ahead (it keeps its own
        /// stock), that is the product itself; otherwise its ingredients, through their own
        /// recipes in turn.</summary>
        public static List<RecipeNeed> Effect(IList<Product> products, Product p, decimal qty, string modifiers, bool recipesOn)
        {
            List<RecipeNeed> outList = new List<RecipeNeed>();
            if (p == null) return outList;
            Walk(products, p, qty, modifiers, recipesOn, 0, outList);
            // One need per product.
            List<RecipeNeed> merged = new List<RecipeNeed>();
            foreach (RecipeNeed n in outList)
            {
                RecipeNeed have = merged.Find(m => m.Product == n.Product);
                if (have != null) have.Qty += n.Qty;
                else merged.Add(new RecipeNeed(n.Product, n.Qty));
            }
            return merged;
        }

        static void Walk(IList<Product> products, Product p, decimal qty, string modifiers, bool recipesOn, int depth, List<RecipeNeed> outList)
        {
            if (!recipesOn || depth > MaxDepth || p.PreparedAhead || !HasRecipe(p))
            {
                outList.Add(new RecipeNeed(p, qty));
                return;
            }
            foreach (RecipeNeed n in PerUnit(products, p, depth == 0 ? modifiers : ""))
            {
                if (n.Product == p) continue;
                Walk(products, n.Product, n.Qty * qty, "", recipesOn, depth + 1, outList);
            }
        }

        /// <summary>What one unit of the product costs through its recipe (ingredients at
        /// their own cost, or their recipe's when they have one and are not prepared ahead).</summary>
        public static decimal CostOf(IList<Product> products, Product p)
        {
            return Cost(products, p, "", 0);
        }

        static decimal Cost(IList<Product> products, Product p, string modifiers, int depth)
        {
            if (p == null) return 0m;
            if (depth > MaxDepth || !HasRecipe(p) || (depth > 0 && p.PreparedAhead && p.Cost > 0m)) return p.Cost;
            decimal sum = 0m;
            foreach (RecipeNeed n in PerUnit(products, p, modifiers))
            {
                if (n.Product == p) continue;
                sum += n.Qty * Cost(products, n.Product, "", depth + 1);
            }
            return Math.Round(sum, 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>The cost of one unit sold with these modifiers (their exceptions count).</summary>
        public static decimal LineCost(IList<Product> products, Product p, string modifiers)
        {
            return Math.Round(Cost(products, p, modifiers ?? "", 0), 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>Gives every product with a recipe the cost its recipe works out to (a
        /// product prepared ahead keeps a cost of its own when it has one).</summary>
        public static void RefreshCosts(IList<Product> products)
        {
            if (products == null) return;
            // Twice, so a recipe that uses another recipe sees its fresh cost.
            for (int pass = 0; pass < 2; pass++)
                foreach (Product p in products)
                {
                    if (p == null || !HasRecipe(p)) continue;
                    if (p.PreparedAhead && p.Cost > 0m) continue;
                    p.Cost = CostOf(products, p);
                }
        }
        #endregion

        #region Checks

        /// <summary>Null when the recipe can be saved for the product; otherwise the reason,
        /// ready to show.</summary>
        public static string Validate(string recipe, IList<Product> products, string selfId)
        {
            foreach (RecipeLine l in Parse(recipe))
            {
                if (l.ProductId == selfId) return L.T("recipe_err_self");
                Product q = Find(products, l.ProductId);
                if (q == null) return L.T("recipe_err_missing", l.ProductId);
                if (l.Qty <= 0m) return L.T("recipe_err_qty", q.Name);
                if (Uses(products, q, selfId, 0)) return L.T("recipe_err_loop", q.Name);
            }
            return null;
        }

        /// <summary>Whether a product's recipe takes the given product, directly or through
        /// other recipes.</summary>
        static bool Uses(IList<Product> products, Product p, string id, int depth)
        {
            if (p == null || depth > MaxDepth) return false;
            foreach (RecipeLine l in Parse(p.Recipe))
            {
                if (l.ProductId == id) return true;
                if (Uses(products, Find(products, l.ProductId), id, depth + 1)) return true;
            }
            return false;
        }

        /// <summary>Null when the exceptions fit the recipe and the product's modifiers:
        /// each names one of the options and one of the recipe's lines (or "*"), and a
        /// multiplier is above zero.</summary>
        public static string ValidateMods(string mods, string recipe, string modifiers, IList<Product> products)
        {
            List<string> options = new List<string>();
            foreach (ModGroup g in ModifierRules.Parse(modifiers ?? ""))
                foreach (ModOption o in g.Options) options.Add(o.Name);
            List<RecipeLine> lines = Parse(recipe);
            foreach (RecipeDelta d in ParseMods(mods))
            {
                if (!options.Exists(o => string.Equals(o, d.Option, StringComparison.OrdinalIgnoreCase)))
                    return L.T("recipe_err_option", d.Option);
                if (d.ProductId != "*" && !lines.Exists(l => l.ProductId == d.ProductId))
                {
                    Product q = Find(products, d.ProductId);
                    return L.T("recipe_err_mod_line", q != null ? q.Name : d.ProductId);
                }
                if (d.Multiply && d.Value <= 0m) return L.T("recipe_err_mod_value", d.Option);
            }
            return null;
        }
        #endregion
    }
}
