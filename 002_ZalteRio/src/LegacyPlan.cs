/*
 * Imports another installation's products in two steps. Analyze matches each old product against
 * Host.Data.Products, counts the outcomes and queues adds and updates in private lists without
 * changing anything. Apply then carries out that queue on the live list, sets stock through Store,
 * saves once and logs a summary line. The prices and stock options are kept on the plan at
 * analysis and reused by Apply, so both steps always agree; addNew and hidden only shape the
 * analysis. CopyImage may be set between the two calls.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// What bringing an older installation's products over would do, and then does. An old
    /// product is matched to one here by its barcode, else by its name. A matched product takes
    /// the old prices (with "prices") and stock (with "stock"), and fills what it lacks here
    /// (barcode, picture, description, unit, second name); one that gains nothing is the same.
    /// An unmatched product is added (with "add new"), with its stock only with "stock".
    /// Hidden old products are left out unless asked for, and so are nameless ones.
    /// </summary>
    public class LegacyPlan
    {
        public LegacySource Source;
        /// <summary>The old installation's products, as read.</summary>
        public List<Product> Old = new List<Product>();
        /// <summary>
        /// ToAdd, ToUpdate, Same and Skipped are filled by Analyze; Added and Updated are reset and
        /// filled by Apply.
        /// </summary>
        public int ToAdd;
        public int ToUpdate;
        public int Same;
        public int Skipped;
        public int Added;
        public int Updated;
        /// <summary>Brings one picture over and gives the name it has here ("" when it could not).</summary>
        public Func<string, string> CopyImage;

        bool _prices, _stock;
        readonly List<Product> _adds = new List<Product>();
        /// <summary>
        /// Each pair is (product here, old product it takes values from).
        /// </summary>
        readonly List<KeyValuePair<Product, Product>> _updates = new List<KeyValuePair<Product, Product>>();

        public static LegacyPlan Analyze(LegacySource src, List<Product> products, bool prices, bool addNew, bool stock, bool hidden)
        {
            LegacyPlan plan = new LegacyPlan { Source = src, _prices = prices, _stock = stock };
            if (products != null) plan.Old.AddRange(products);
            List<Product> here = Host.Data.Products;
            // Makes each product here take values from at most one old product; later old products
            // that match it are skipped.
            HashSet<Product> matched = new HashSet<Product>();
            foreach (Product old in plan.Old)
            {
                // Null, nameless and, unless hidden is set, inactive old products are skipped.
                if (old == null || Fmt.IsBlank(old.Name) || (!old.Active && !hidden)) { plan.Skipped++; continue; }
                Product cur = Match(old, here);
                if (cur != null && !matched.Add(cur)) { plan.Skipped++; continue; }   // a second old product for the same one
                if (cur == null)
                {
                    // Without addNew an unmatched product counts as skipped.
                    if (addNew) { plan._adds.Add(old); plan.ToAdd++; }
                    else plan.Skipped++;
                    continue;
                }
                if (Changes(cur, old, prices, stock)) { plan._updates.Add(new KeyValuePair<Product, Product>(cur, old)); plan.ToUpdate++; }
                else plan.Same++;
            }
            return plan;
        }

        static Product Match(Product old, List<Product> here)
        {
            // The barcode match wins; the name match compares normalised names and requires the
            // same variant flag, so a master never matches a variant of the same name.
            Product p = ProductIO.BarcodeOwner(old.Barcode, here);
            if (p != null) return p;
            string want = ProductIO.Norm(old.Name);
            foreach (Product q in here)
                if (q != null && q.IsVariant == old.IsVariant && ProductIO.Norm(q.Name) == want) return q;
            return null;
        }

        static bool Changes(Product cur, Product old, bool prices, bool stock)
        {
            // Price differences only count with the prices option, and stock differences only with
            // the stock option.
            if (prices && (cur.Price != old.Price || cur.Cost != old.Cost || cur.SalePrice != old.SalePrice || cur.Price2 != old.Price2)) return true;
            if (stock && cur.Stock != old.Stock) return true;
            // Other fields only count when they would fill a blank here, never when they would
            // overwrite a value.
            return Fills(cur.Barcode, old.Barcode) || Fills(cur.Image, old.Image) || Fills(cur.Description, old.Description)
                || Fills(cur.Unit, old.Unit) || Fills(cur.AltName, old.AltName);
        }

        /// <summary>
        /// Example: mine "" and theirs "kg" gives true; mine "pc" and theirs "kg" gives false.
        /// </summary>
        static bool Fills(string mine, string theirs) { return Fmt.IsBlank(mine) && !Fmt.IsBlank(theirs); }

        /// <summary>Carries the plan out and saves the products once.</summary>
        public static void Apply(LegacyPlan plan)
        {
            if (plan == null) return;
            List<Product> list = Host.Data.Products;
            string who = Session.Current != null ? Session.Name : "";
            string reference = "legacy import " + (plan.Source != null ? System.IO.Path.GetFileName(plan.Source.File) : "");
            plan.Added = plan.Updated = 0;
            List<KeyValuePair<Product, decimal>> stock = new List<KeyValuePair<Product, decimal>>();
            // Maps an old product id to its id here, so an added variant can find its master
            // whether that master was matched or newly added.
            Dictionary<string, string> ids = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<Product, Product> u in plan._updates)
            {
                Product cur = u.Key, old = u.Value;
                // Recorded before the field copies so a later variant whose old parent is this
                // product points at cur.
                ids[old.Id] = cur.Id;
                if (plan._prices) { cur.Price = old.Price; cur.Cost = old.Cost; cur.SalePrice = old.SalePrice; cur.Price2 = old.Price2; }
                // The old barcode is only taken when BarcodeOwner reports no owner for it, so it
                // is not given to a second product.
                if (Fills(cur.Barcode, old.Barcode) && ProductIO.BarcodeOwner(old.Barcode, list, cur) == null) cur.Barcode = old.Barcode.Trim();
                if (Fills(cur.Image, old.Image)) cur.Image = plan.Picture(old.Image);
                if (Fills(cur.Description, old.Description)) cur.Description = old.Description;
                if (Fills(cur.Unit, old.Unit)) cur.Unit = old.Unit;
                if (Fills(cur.AltName, old.AltName)) cur.AltName = old.AltName;
                // Stock is not set here; changes are collected and applied after all adds, so
                // every change goes through Store.SetStock.
                if (plan._stock && cur.Stock != old.Stock) stock.Add(new KeyValuePair<Product, decimal>(cur, old.Stock));
                plan.Updated++;
            }
            // Masters before their variants, so a variant finds its master's new id.
            List<Product> adds = new List<Product>(plan._adds);
            // Non-variants sort ahead of variants; List.Sort is not stable, so order within each
            // group may not follow the old list.
            adds.Sort(delegate(Product a, Product b) { return a.IsVariant == b.IsVariant ? 0 : a.IsVariant ? 1 : -1; });
            foreach (Product old in adds)
            {
                Product p = Copy(old);
                // The old id is kept when it is non-blank and not already used here; otherwise a
                // fresh one from Ids.New.
                p.Id = !Fmt.IsBlank(old.Id) && ProductRules.FindById(list, old.Id) == null ? old.Id : Ids.New();
                ids[old.Id ?? ""] = p.Id;
                if (p.IsVariant)
                {
                    string parent;
                    // A parent found in the map is rewritten to its id here; a parent neither
                    // mapped nor present here is cleared with Variant, leaving a standalone
                    // product.
                    if (ids.TryGetValue(p.Parent.Trim(), out parent)) p.Parent = parent;
                    else if (ProductRules.FindById(list, p.Parent.Trim()) == null) { p.Parent = ""; p.Variant = ""; }
                }
                // A barcode already owned by a product here is dropped instead of duplicated.
                if (!Fmt.IsBlank(p.Barcode) && ProductIO.BarcodeOwner(p.Barcode, list) != null) p.Barcode = "";
                p.Image = Fmt.IsBlank(old.Image) ? "" : plan.Picture(old.Image);
                // Starts at zero; the old stock, with the stock option, is set later through Store
                // so it is logged as an import.
                p.Stock = 0m;
                // A blank category becomes "General" before being turned into a key.
                p.Category = ProductIO.CategoryKey(Fmt.IsBlank(old.Category) ? "General" : old.Category);
                Product master = p.IsVariant ? ProductRules.FindById(list, p.Parent) : null;
                // A variant with a master here goes right after the master's group; everything
                // else is added by category.
                if (master != null) ProductIO.InsertAfterGroup(master, p);
                else ProductRules.AddInCategory(list, p);
                if (plan._stock && old.Stock != 0m) stock.Add(new KeyValuePair<Product, decimal>(p, old.Stock));
                plan.Added++;
            }
            // Runs after all updates and adds so every product is in the list; each change carries
            // the "legacy import" reference and the session user's name.
            foreach (KeyValuePair<Product, decimal> kv in stock) Store.SetStock(kv.Key, kv.Value, StockLog.Import, reference, who);
            Host.Data.SaveProducts();
            Store.Log(reference + ": " + plan.Added + " added, " + plan.Updated + " updated, " + plan.Same + " the same, " + plan.Skipped + " skipped");
        }

        string Picture(string image)
        {
            if (Fmt.IsBlank(image)) return "";
            // Without a copier the old name is kept only when ProductFiles.HavePicture finds it;
            // otherwise the picture is dropped.
            if (CopyImage == null) return ProductFiles.HavePicture(image) ? image : "";
            // A null from CopyImage is treated as a failed copy and gives "".
            return CopyImage(image) ?? "";
        }

        static Product Copy(Product o)
        {
            // Name is non-blank here because Analyze skips nameless products; Name and Barcode are
            // trimmed and a null barcode becomes "", while Id, Image, Stock and Parent are reset
            // or rewritten by Apply after the copy.
            return new Product
            {
                Id = o.Id, Name = o.Name.Trim(), AltName = o.AltName, Category = o.Category, Description = o.Description,
                Barcode = (o.Barcode ?? "").Trim(), PackBarcode = o.PackBarcode, UnitsPerPack = o.UnitsPerPack, Price = o.Price,
                SalePrice = o.SalePrice, Price2 = o.Price2, Cost = o.Cost, Stock = o.Stock, Par = o.Par, Unit = o.Unit,
                ByWeight = o.ByWeight, Active = o.Active, Cook = o.Cook, Expiry = o.Expiry, Image = o.Image,
                Modifiers = o.Modifiers, EtaCode = o.EtaCode, Parent = o.Parent, Variant = o.Variant, Order = o.Order,
                Ingredient = o.Ingredient, PreparedAhead = o.PreparedAhead, Recipe = o.Recipe, RecipeMods = o.RecipeMods,
            };
        }
    }
}
