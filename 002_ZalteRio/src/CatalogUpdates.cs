using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The catalogue's suggestions for the shop's own products. A product is matched to the
    /// catalogue by its barcode, else by its name when exactly one catalogue item has it. What is
    /// offered, field by field:
    /// name - the catalogue's name when it differs (to look at first when matched by a barcode whose
    ///   names share no word, or by an in-store barcode);
    /// size - the catalogue's size when the name lacks it;
    /// description - the catalogue's English line when the product has none;
    /// barcode - the catalogue's barcode for a product matched by name that has none (or only an
    ///   in-store one, to look at first) and no other product carries;
    /// category - the catalogue's category for a product in none or in General (to look at first
    ///   for a product the shop put in another);
    /// picture - the catalogue's picture for a product without one, or a newer one for a product
    ///   whose picture came from the catalogue and has not been changed since.
    /// Variants and products with variants are skipped; a change the owner ignored is not offered
    /// again until the catalogue's value changes.
    /// </summary>
    public static class CatalogUpdates
    {
        /// <summary>The fields, in the order they are shown.</summary>
        public static readonly string[] Fields = { "name", "size", "description", "barcode", "category", "picture" };

        /// <summary>One of the shop's products, as far as the suggestions need it.</summary>
        public class Mine
        {
            public string Id = "";
            public string Name = "";
            public string Description = "";
            public string Barcode = "";
            public string Category = "";
            public bool HasPicture;
            /// <summary>Its picture is the catalogue's, unchanged since it was taken.</summary>
            public bool PictureFromCatalog;
            /// <summary>The SHA-256 of the catalogue picture it was taken from.</summary>
            public string PictureSource = "";
            /// <summary>A variant or a product with variants: never offered anything.</summary>
            public bool Skip;
        }

        /// <summary>What the engine is told besides the products.</summary>
        public class Options
        {
            /// <summary>The keys of the changes the owner ignored (DismissKey).</summary>
            public HashSet<string> Dismissed = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>The shop's key for a catalogue category.</summary>
            public Func<string, string> CategoryKey;
            /// <summary>The SHA-256 of an item's picture in the catalogue.</summary>
            public Func<CatalogItem, string> PictureSource;
        }

        /// <summary>One field's change: what is there now, what the catalogue has, whether the
        /// owner should look first, and a note ("inhouse": the match is an in-store barcode;
        /// "newer": the catalogue's picture replaced the one taken from it).</summary>
        public class Change
        {
            public string Field = "";
            public string Old = "";
            public string New = "";
            public bool Ask;
            public string Note = "";
        }

        /// <summary>The changes the catalogue offers for one product.</summary>
        public class Suggestion
        {
            public string ProductId = "";
            public string ProductName = "";
            public CatalogItem Item;
            /// <summary>"barcode" or "name".</summary>
            public string MatchedBy = "";
            public List<Change> Changes = new List<Change>();

            public Change Get(string field)
            {
                foreach (Change c in Changes) if (c.Field == field) return c;
                return null;
            }
        }

        /// <summary>The product's values once the picked changes are taken.</summary>
        public class Result
        {
            public List<string> Applied = new List<string>();
            public string Name = "";
            public string Description = "";
            public string Barcode = "";
            public string Category = "";
            public bool Picture;
        }

        /// <summary>The catalogue looked up by barcode and by name.</summary>
        public class Index
        {
            public readonly Dictionary<string, CatalogItem> ByBarcode = new Dictionary<string, CatalogItem>(StringComparer.Ordinal);
            /// <summary>By name; null for a name more than one item carries.</summary>
            public readonly Dictionary<string, CatalogItem> ByName = new Dictionary<string, CatalogItem>(StringComparer.Ordinal);

            public Index(IEnumerable<CatalogItem> items)
            {
                if (items == null) return;
                foreach (CatalogItem it in items)
                {
                    if (it == null) continue;
                    if (it.Barcode.Length > 0 && !ByBarcode.ContainsKey(it.Barcode)) ByBarcode[it.Barcode] = it;
                    foreach (string n in new[] { it.Name, it.NameAr, it.NameEn })
                    {
                        string k = ProductIO.Norm(n);
                        if (k.Length == 0) continue;
                        CatalogItem had;
                        if (!ByName.TryGetValue(k, out had)) ByName[k] = it;
                        else if (had != null && !ReferenceEquals(had, it)) ByName[k] = null;
                    }
                }
            }

            public CatalogItem Barcode(string code)
            {
                CatalogItem it;
                return !Fmt.IsBlank(code) && ByBarcode.TryGetValue(code.Trim(), out it) ? it : null;
            }

            public CatalogItem Name(string name)
            {
                CatalogItem it;
                string k = ProductIO.Norm(name);
                return k.Length > 0 && ByName.TryGetValue(k, out it) ? it : null;
            }
        }

        /// <summary>The suggestions for every product, in the products' order.</summary>
        public static List<Suggestion> Compute(List<Mine> mine, Index index, Options options)
        {
            List<Suggestion> list = new List<Suggestion>();
            if (mine == null || index == null) return list;
            foreach (Mine m in mine)
            {
                Suggestion s = Suggest(m, mine, index, options);
                if (s != null) list.Add(s);
            }
            return list;
        }

        /// <summary>One product's suggestion (the others are there to see who carries a barcode
        /// or a name); null when there is nothing to offer.</summary>
        public static Suggestion For(Mine one, List<Mine> mine, Index index, Options options)
        {
            if (one == null || index == null) return null;
            return Suggest(one, mine ?? new List<Mine> { one }, index, options);
        }

        static Suggestion Suggest(Mine m, List<Mine> all, Index index, Options o)
        {
            if (m == null || m.Skip) return null;
            o = o ?? new Options();
            CatalogItem it = index.Barcode(m.Barcode);
            string by = "barcode";
            if (it == null) { it = index.Name(m.Name); by = "name"; }
            if (it == null) return null;
            bool inhouse = by == "barcode" && BarcodeGen.IsRestricted(m.Barcode);
            Suggestion s = new Suggestion { ProductId = m.Id, ProductName = m.Name, Item = it, MatchedBy = by };

            string name = it.Name;
            if (name.Length > 0 && !ProductIO.Same(name, m.Name) && !NameTaken(name, m, all))
            {
                bool strange = by == "barcode" && !ShareWord(name, m.Name);
                s.Changes.Add(new Change { Field = "name", Old = m.Name, New = name, Ask = strange || inhouse, Note = inhouse ? "inhouse" : "" });
            }
            if (it.Size.Length > 0 && !HasSize(m.Name, it.Size))
                s.Changes.Add(new Change { Field = "size", Old = "", New = it.Size, Ask = inhouse, Note = inhouse ? "inhouse" : "" });
            if (Fmt.IsBlank(m.Description) && it.EnglishLine.Length > 0)
                s.Changes.Add(new Change { Field = "description", Old = "", New = it.EnglishLine, Ask = inhouse, Note = inhouse ? "inhouse" : "" });
            if (by == "name" && it.Barcode.Length > 0 && (Fmt.IsBlank(m.Barcode) || BarcodeGen.IsRestricted(m.Barcode))
                && !BarcodeTaken(it.Barcode, m, all))
                s.Changes.Add(new Change { Field = "barcode", Old = m.Barcode ?? "", New = it.Barcode, Ask = !Fmt.IsBlank(m.Barcode), Note = Fmt.IsBlank(m.Barcode) ? "" : "inhouse" });
            if (it.Category.Length > 0)
            {
                string key = o.CategoryKey != null ? o.CategoryKey(it.Category) : it.Category;
                if (key.Length > 0 && key != m.Category)
                {
                    bool plain = Fmt.IsBlank(m.Category) || m.Category == "General";
                    s.Changes.Add(new Change { Field = "category", Old = m.Category ?? "", New = key, Ask = !plain || inhouse, Note = inhouse ? "inhouse" : "" });
                }
            }
            if (it.HasImage)
            {
                if (!m.HasPicture)
                    s.Changes.Add(new Change { Field = "picture", Old = "", New = "catalogue", Ask = inhouse, Note = inhouse ? "inhouse" : "" });
                else if (m.PictureFromCatalog && o.PictureSource != null)
                {
                    string now = o.PictureSource(it) ?? "";
                    if (now.Length > 0 && !string.Equals(now, m.PictureSource, StringComparison.OrdinalIgnoreCase))
                        s.Changes.Add(new Change { Field = "picture", Old = m.PictureSource, New = now, Ask = false, Note = "newer" });
                }
            }
            s.Changes.RemoveAll(delegate(Change c) { return o.Dismissed != null && o.Dismissed.Contains(DismissKey(m.Id, c)); });
            return s.Changes.Count == 0 ? null : s;
        }

        static bool HasSize(string name, string size)
        {
            string n = ProductIO.Norm(name).Replace(" ", ""), z = ProductIO.Norm(size).Replace(" ", "");
            return z.Length > 0 && n.Contains(z);
        }

        static bool ShareWord(string a, string b)
        {
            HashSet<string> words = new HashSet<string>(ProductIO.Norm(a).Split(' '), StringComparer.Ordinal);
            foreach (string w in ProductIO.Norm(b).Split(' ')) if (w.Length >= 2 && words.Contains(w)) return true;
            return false;
        }

        static bool NameTaken(string name, Mine me, List<Mine> all)
        {
            string k = ProductIO.Norm(name);
            foreach (Mine o in all) if (o != null && !ReferenceEquals(o, me) && o.Id != me.Id && ProductIO.Norm(o.Name) == k) return true;
            return false;
        }

        static bool BarcodeTaken(string code, Mine me, List<Mine> all)
        {
            foreach (Mine o in all)
                if (o != null && !ReferenceEquals(o, me) && o.Id != me.Id && string.Equals((o.Barcode ?? "").Trim(), code, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>The fields ticked to begin with: every change that needs no look first.</summary>
        public static List<string> Recommended(Suggestion s)
        {
            List<string> r = new List<string>();
            if (s == null) return r;
            foreach (string f in Fields)
            {
                Change c = s.Get(f);
                if (c != null && !c.Ask) r.Add(f);
            }
            return r;
        }

        /// <summary>The product's values with the picked fields taken from the suggestion (the
        /// size after the name, the name the catalogue's when both are picked).</summary>
        public static Result Resolve(Mine mine, Suggestion s, List<string> fields)
        {
            Result r = new Result
            {
                Name = mine != null ? mine.Name ?? "" : "", Description = mine != null ? mine.Description ?? "" : "",
                Barcode = mine != null ? mine.Barcode ?? "" : "", Category = mine != null ? mine.Category ?? "" : "",
            };
            if (s == null || fields == null) return r;
            foreach (string f in Fields)
            {
                if (!fields.Contains(f)) continue;
                Change c = s.Get(f);
                if (c == null) continue;
                switch (f)
                {
                    case "name": r.Name = c.New; break;
                    case "size":
                        if (!HasSize(r.Name, c.New)) r.Name = (r.Name.Trim() + " " + c.New.Trim()).Trim();
                        break;
                    case "description": r.Description = c.New; break;
                    case "barcode": r.Barcode = c.New; break;
                    case "category": r.Category = c.New; break;
                    case "picture": r.Picture = true; break;
                }
                r.Applied.Add(f);
            }
            return r;
        }

        /// <summary>What an ignored change is remembered by: the product, the field and the value
        /// offered, so a new value from the catalogue is offered again.</summary>
        public static string DismissKey(string productId, Change c)
        {
            if (c == null) return "";
            return (productId ?? "") + "|" + c.Field + "|" + Short(c.New);
        }

        /// <summary>The keys to remember for the picked fields of a suggestion, worked out against
        /// the product as it is now (a field the product took since has nothing to ignore).</summary>
        public static List<string> DismissKeys(Mine before, Suggestion s, List<string> fields)
        {
            List<string> keys = new List<string>();
            if (s == null || fields == null) return keys;
            string id = before != null && before.Id.Length > 0 ? before.Id : s.ProductId;
            foreach (string f in fields)
            {
                Change c = s.Get(f);
                if (c == null) continue;
                if (before != null)
                {
                    if (f == "name" && ProductIO.Same(before.Name, c.New)) continue;
                    if (f == "barcode" && string.Equals((before.Barcode ?? "").Trim(), c.New, StringComparison.OrdinalIgnoreCase)) continue;
                    if (f == "category" && before.Category == c.New) continue;
                    if (f == "description" && (before.Description ?? "") == c.New) continue;
                }
                string k = DismissKey(id, c);
                if (!keys.Contains(k)) keys.Add(k);
            }
            return keys;
        }

        static string Short(string v)
        {
            return CatalogUpdateDesk.Sha(Encoding.UTF8.GetBytes(v ?? "")).Substring(0, 16);
        }
    }
}
