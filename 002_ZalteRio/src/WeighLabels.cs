using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Packed-weight labels: a weighed pack's name, net quantity, unit price, total, packing day
    /// and best-before day (from the product's shelf days), with a scale barcode in the label
    /// layout so the till reads the pack back at its price (or weight).
    /// </summary>
    public static class WeighLabels
    {
        public static WeighLabel Build(Product p, WeighItem item, decimal qty, decimal unitPrice, DateTime packed, ScaleLayout layout, IList<WeighUnit> units, string locale)
        {
            WeighLabel l = new WeighLabel { Product = p, Qty = qty, UnitPrice = unitPrice, Packed = packed.Date };
            if (p == null) { l.Error = "wgt_err_product"; return l; }
            if (qty <= 0m) { l.Error = "wgt_err_zero"; return l; }
            Func<string, string> t = locale == null ? (Func<string, string>)L.T : L.For(locale);
            l.Unit = WeighEntry.ProductUnit(p, units);
            l.Total = Money.Round(qty * unitPrice);
            if (item != null && item.ShelfDays > 0) l.BestBefore = l.Packed.AddDays(item.ShelfDays);

            if (layout != null)
            {
                string plu = Plu(p, layout);
                if (plu == null) { l.Error = "wgt_err_plu"; return l; }
                long value;
                if (layout.Kind == "weight")
                {
                    decimal g;
                    if (!WeighUnits.Convert(qty, l.Unit, "g", units, out g) || WeighUnits.Dimension(l.Unit, units) != "mass") { l.Error = "wgt_err_unit"; return l; }
                    value = (long)Math.Round(g, 0, MidpointRounding.AwayFromZero);
                }
                else value = Money.ToMinor(l.Total);
                string code = layout.Build(plu, value);
                if (code == null) { l.Error = "wgt_err_label_value"; return l; }
                l.Code = code;
            }

            string unitName = WeighUnits.Label(l.Unit, locale, units);
            l.Lines.Add(p.Name);
            l.Lines.Add(F(t, "wgt_lbl_net", Fmt.Qty(qty) + " " + unitName));
            l.Lines.Add(F(t, "wgt_lbl_unit_price", Fmt.Money(unitPrice), unitName));
            l.Lines.Add(F(t, "wgt_lbl_total", Fmt.MoneyCur(l.Total)));
            l.Lines.Add(F(t, "wgt_lbl_packed", Fmt.Date(l.Packed)));
            if (l.BestBefore != DateTime.MinValue) l.Lines.Add(F(t, "wgt_lbl_best_before", Fmt.Date(l.BestBefore)));
            l.Ok = true;
            return l;
        }

        static string F(Func<string, string> t, string key, params object[] args)
        {
            string raw = t(key);
            try { return string.Format(Fmt.Inv, raw, args); } catch (FormatException) { return raw; }
        }

        /// <summary>The product's code in the layout's item digits: its barcode's digits (the
        /// item part when the barcode is itself a scale code of this layout); null when it has
        /// none or it is too long.</summary>
        public static string Plu(Product p, ScaleLayout layout)
        {
            string b = p == null || p.Barcode == null ? "" : p.Barcode.Trim();
            if (b.Length == 0) return null;
            foreach (char ch in b) if (ch < '0' || ch > '9') return null;
            if (b.Length == 13 && b.StartsWith(layout.Prefix, StringComparison.Ordinal))
            {
                bool zero = true;
                for (int i = layout.Prefix.Length + layout.Item; i < 12; i++) if (b[i] != '0') { zero = false; break; }
                if (zero) return layout.ItemOf(b);
            }
            if (b.Length > layout.Item && b.StartsWith(layout.Prefix, StringComparison.Ordinal) && b.Length - layout.Prefix.Length <= layout.Item)
                b = b.Substring(layout.Prefix.Length);
            if (b.Length > layout.Item)
            {
                string bare = b.TrimStart('0');
                if (bare.Length == 0 || bare.Length > layout.Item) return null;
                b = bare;
            }
            return b.PadLeft(layout.Item, '0');
        }

        /// <summary>The label as the label printer takes it: a product whose name carries the
        /// net quantity and best-before day, whose price is the pack's total and whose barcode
        /// is the scale code.</summary>
        public static Product AsPrintable(WeighLabel l)
        {
            if (l == null || l.Product == null) return null;
            Product p = l.Product;
            string name = p.Name;
            if (l.Lines.Count > 1) name += " · " + l.Lines[1];
            if (l.BestBefore != DateTime.MinValue) name += " · " + Fmt.Date(l.BestBefore);
            return new Product
            {
                Id = p.Id,
                Name = name,
                Category = p.Category,
                Unit = p.Unit,
                Price = l.Total,
                Barcode = l.Code ?? "",
                Active = true
            };
        }
    }
}
