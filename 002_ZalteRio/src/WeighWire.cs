using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// One weighed line as the weigh-entry screen sends it to the cart: what was typed or read
    /// off the scale, the container picked and any extra tare, checked and turned into the
    /// product's own unit (WeighEntry), with the line's note written in the receipt's language.
    /// </summary>
    public static class WeighWire
    {
        public static WeighLine Line(Product p, WeighConfig cfg, CountryProfile country, string text, string containerId,
            decimal tare, decimal price, string locale)
        {
            if (p == null) return new WeighLine { Error = "wgt_err_product" };
            if (tare < 0m) return new WeighLine { Error = "wgt_err_tare" };
            List<WeighUnit> units = cfg != null ? cfg.Units : new List<WeighUnit>();
            WeighEntry e = WeighEntry.Parse(text, country, units);
            if (!e.Ok) return new WeighLine { Error = e.Error.Length > 0 ? e.Error : "wgt_err_empty" };
            // A money entry has no weight to take a tare off.
            e.Tare = e.Money ? 0m : tare;
            Container box = cfg != null ? cfg.Box(containerId) : null;
            WeighItem item = cfg != null ? cfg.Item(p.Id) : null;
            WeighLine line = WeighEntry.ForProduct(e, p, item, price, units, box);
            if (!line.Ok) return line;

            // The note again, in the receipt's language: what was typed when it was not the
            // product's own unit, and the container.
            string pu = WeighEntry.ProductUnit(p, units);
            List<string> notes = new List<string>();
            if (!e.Money && e.Unit.Length > 0 && e.Unit != pu)
                notes.Add(Fmt.Qty(e.Qty) + " " + WeighUnits.Label(e.Unit, string.IsNullOrEmpty(locale) ? null : locale, units));
            if (line.Box != null)
            {
                bool weighed = !e.Money && WeighUnits.Dimension(pu, units) == "mass" && line.Box.TareGrams > 0m;
                notes.Add((weighed ? "− " : "") + line.Box.Name);
            }
            if (e.Tare > 0m) notes.Add("− " + Fmt.Qty(e.Tare) + " " + WeighUnits.Label(pu, string.IsNullOrEmpty(locale) ? null : locale, units));
            line.Note = WeighEntry.WithNotes("", notes, locale);
            return line;
        }
    }
}
