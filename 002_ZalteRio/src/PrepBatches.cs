using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Preparing a batch of a product that has a recipe (a sauce, a dough, a tray of a dish
    /// made ahead): its ingredients go down by what the batch takes, through their own recipes
    /// where they are made to order, and the product goes up by the batch. Every move is
    /// written as kind "prep" under one reference.
    /// </summary>
    public static class PrepBatches
    {
        public const string Kind = "prep";

        /// <summary>The reference a batch's moves share: "prep:&lt;productId&gt;#&lt;seq&gt;".</summary>
        public static string Reference(Product p, Stamp stamp)
        {
            return "prep:" + (p != null ? p.Id : "") + (stamp != null && stamp.Seq > 0 ? "#" + stamp.Seq.ToString(Fmt.Inv) : "");
        }

        /// <summary>What making <paramref name="qty"/> of the product takes, one need per
        /// ingredient (the product itself left out).</summary>
        public static List<RecipeNeed> Needs(IList<Product> products, Product p, decimal qty)
        {
            List<RecipeNeed> list = new List<RecipeNeed>();
            if (p == null || qty <= 0m || !Recipes.HasRecipe(p)) return list;
            // The product is walked as if made to order, so its recipe is opened even when it
            // is itself prepared ahead; its ingredients follow their own rules.
            Product open = new Product { Id = p.Id, Name = p.Name, Unit = p.Unit, Recipe = p.Recipe, RecipeMods = p.RecipeMods, PreparedAhead = false };
            foreach (RecipeNeed n in Recipes.Effect(products ?? new List<Product>(), open, qty, "", true))
            {
                if (n.Product == null || n.Product == open || n.Product == p || n.Product.Id == p.Id || n.Qty == 0m) continue;
                list.Add(n);
            }
            return list;
        }

        /// <summary>Takes the batch's ingredients off stock (those whose stock is kept) and puts
        /// the batch on; returns what the batch took. The caller commits the batch.</summary>
        public static List<RecipeNeed> Apply(IList<Product> products, Product p, decimal qty, IStockBatch batch, string reference, string user)
        {
            if (p == null) throw new ArgumentNullException("p");
            if (batch == null) throw new ArgumentNullException("batch");
            List<RecipeNeed> used = Needs(products, p, qty);
            if (qty <= 0m) return used;
            foreach (RecipeNeed n in used)
                if (n.Product.Tracked) batch.Move(n.Product, -n.Qty, Kind, reference, user);
            batch.Move(p, qty, Kind, reference, user);
            return used;
        }
    }
}
