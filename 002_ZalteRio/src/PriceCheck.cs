using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The price checker's lookup: a scanned code (a product's barcode, a pack's
    /// barcode, or its id) priced the way the till would ring it up alone, retail, promotions
    /// applied.</summary>
    public static class PriceCheck
    {
        public static PriceCheckAnswer Lookup(IList<Product> items, PriceCheckRules rules, string code)
        {
            PriceCheckAnswer a = new PriceCheckAnswer();
            string c = (code ?? "").Trim();
            if (c.Length > 64) c = c.Substring(0, 64);
            a.Code = c;
            if (c.Length == 0 || items == null) return a;

            decimal qty = 1m;
            Product p = ProductRules.FindByBarcode(items, c);
            if (p == null)
            {
                Product pack; decimal pieces;
                if (Packs.Scan(items, c, out pack, out pieces) && pieces > 0m) { p = pack; qty = pieces; }
            }
            if (p == null) p = ProductRules.FindById(items, c);
            // A hidden product is not on sale: the checker says it is not found.
            if (p == null || !p.Active) return a;

            a.Found = true;
            a.ProductId = p.Id;
            a.Name = p.Name ?? "";
            a.AltName = p.HasAltName ? p.AltName.Trim() : "";
            a.Unit = p.Unit ?? "";
            a.ByWeight = p.ByWeight;
            a.Qty = qty;
            a.Regular = Money.Round(p.Price * qty);

            // One line, as the till would ring it: the sale price, then the promotions.
            SaleLine line = new SaleLine
            {
                ProductId = p.Id, Name = p.Name, Category = p.Category, Qty = qty,
                Price = p.SellPrice, Unit = p.Unit ?? "", Cost = p.Cost,
            };
            Sale s = new Sale { Time = rules != null ? rules.Now : Host.Clock.Now };
            s.Lines.Add(line);
            if (rules != null && rules.Promotions != null && rules.Promotions.Count > 0)
            {
                PromoContext ctx = new PromoContext
                {
                    Now = rules.Now,
                    Level = "",
                    Products = items,
                    Lots = rules.Lots,
                    Today = rules.Today,
                };
                try { Promotions.Apply(rules.Promotions, s, ctx); }
                catch (Exception ex) { Store.Log("price checker: promotions: " + ex.Message); line.Discount = 0m; line.PromoOff = 0m; line.Promo = ""; }
            }
            a.Price = line.Total;
            a.Promo = line.Promo ?? "";
            if (a.Regular < a.Price) a.Regular = a.Price;
            return a;
        }

        /// <summary>The answer as the handheld page reads it: {"ok":true,"found":...} with the
        /// money as text in the shop's format and the currency symbol.</summary>
        public static string Json(PriceCheckAnswer a, string currency)
        {
            JsonObj o = JsonText.Obj().Set("ok", true).Set("found", a != null && a.Found).Set("code", a == null ? "" : a.Code);
            if (a != null && a.Found)
            {
                o.Set("name", a.Name).Set("alt", a.AltName).Set("unit", a.Unit).Set("by_weight", a.ByWeight)
                 .Set("qty", Fmt.Qty(a.Qty)).Set("price", Fmt.Money(a.Price))
                 .Set("was", a.Reduced ? Fmt.Money(a.Regular) : "")
                 .Set("promo", a.Promo).Set("currency", currency ?? "");
            }
            return JsonText.Write(o);
        }
    }
}
