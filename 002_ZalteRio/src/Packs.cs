using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>Products bought in packs (a carton of 24): the pack's own barcode, and the
    /// pack turned into pieces for stock and cost. Packs come with purchasing.</summary>
    public static class Packs
    {
        /// <summary>Packs are in use when purchasing is on (never in cloud mode or on the
        /// kitchen screen).</summary>
        public static bool Enabled { get { return Store.PurchasingOn; } }

        /// <summary>A scanned pack barcode: the product and the pieces one pack holds.</summary>
        public static bool Scan(IEnumerable<Product> products, string code, out Product product, out decimal qty)
        {
            product = null;
            qty = 0m;
            string c = (code ?? "").Trim();
            if (c.Length == 0 || products == null) return false;
            foreach (Product p in products)
            {
                if (p == null || !p.HasPack || string.IsNullOrEmpty(p.PackBarcode)) continue;
                if (!string.Equals(p.PackBarcode.Trim(), c, StringComparison.OrdinalIgnoreCase)) continue;
                if (!p.Active && product != null) continue;
                product = p;
                qty = p.UnitsPerPack;
                if (p.Active) break;
            }
            return product != null;
        }

        /// <summary>The pieces in a number of packs of the product.</summary>
        public static decimal Pieces(Product p, decimal packs)
        {
            if (p == null || packs <= 0m) return 0m;
            decimal per = p.UnitsPerPack > 0m ? p.UnitsPerPack : 1m;
            return packs * per;
        }

        /// <summary>What one piece costs when a pack costs <paramref name="packCost"/>, to
        /// four places.</summary>
        public static decimal PieceCost(decimal packCost, decimal unitsPerPack)
        {
            if (packCost <= 0m) return 0m;
            if (unitsPerPack <= 0m) return packCost;
            return Math.Round(packCost / unitsPerPack, 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>The other product whose pack barcode is this code; null when none (or the
        /// code is blank).</summary>
        public static Product PackBarcodeOwner(IEnumerable<Product> products, string code, Product except)
        {
            string c = (code ?? "").Trim();
            if (c.Length == 0 || products == null) return null;
            foreach (Product p in products)
            {
                if (p == null || ReferenceEquals(p, except) || string.IsNullOrEmpty(p.PackBarcode)) continue;
                if (string.Equals(p.PackBarcode.Trim(), c, StringComparison.OrdinalIgnoreCase)) return p;
            }
            return null;
        }
    }
}
