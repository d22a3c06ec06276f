/*
 * Indexes a product list once, by id and by parent, so screens can look up a product, check for
 * variants, list them and total their stock without scanning the list again.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One pass over the products, so a screen can ask "does this product have
    /// variants?" for every row without walking the list each time.</summary>
    public sealed class VariantIndex
    {
        readonly Dictionary<string, Product> _byId = new Dictionary<string, Product>(StringComparer.Ordinal);
        readonly Dictionary<string, List<Product>> _children = new Dictionary<string, List<Product>>(StringComparer.Ordinal);

        public VariantIndex(IEnumerable<Product> products)
        {
            if (products == null) return;
            foreach (Product p in products)
            {
                if (p == null) continue;
                // When ids repeat, the first product with that id is kept and later ones are
                // ignored for lookup.
                if (!string.IsNullOrEmpty(p.Id) && !_byId.ContainsKey(p.Id)) _byId[p.Id] = p;
                if (!p.IsVariant) continue;
                // Variants are grouped under their trimmed Parent value, so spacing around the
                // parent id still matches it.
                string parent = p.Parent.Trim();
                List<Product> list;
                if (!_children.TryGetValue(parent, out list))
                {
                    list = new List<Product>();
                    _children[parent] = list;
                }
                list.Add(p);
            }
        }

        public Product FindById(string id)
        {
            Product p;
            // The requested id is trimmed before lookup, but stored ids are kept as given.
            return !string.IsNullOrEmpty(id) && _byId.TryGetValue(id.Trim(), out p) ? p : null;
        }

        public bool HasVariants(Product p)
        {
            // A variant never reports variants of its own; a parent does only when at least one
            // variant named its id.
            return p != null && !p.IsVariant && _children.ContainsKey(p.Id);
        }

        /// <summary>The variants of a product, in list order (a new list each call).</summary>
        public List<Product> Variants(string parentId)
        {
            List<Product> list;
            // A copy is returned, so callers can change the list without touching the index.
            if (parentId != null && _children.TryGetValue(parentId, out list)) return new List<Product>(list);
            return new List<Product>();
        }

        public decimal VariantStock(Product parent)
        {
            decimal sum = 0m;
            List<Product> list;
            // Sums the Stock of the direct variants only; with no parent or no variants, the
            // result is 0.
            if (parent != null && _children.TryGetValue(parent.Id, out list))
                foreach (Product v in list) sum += v.Stock;
            return sum;
        }
    }
}
