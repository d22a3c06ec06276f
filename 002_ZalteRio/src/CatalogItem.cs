using System;

namespace ZalteRio
{
    /// <summary>
    /// One product of the shared catalogue: its barcode, its name in the country's language and
    /// in English and Arabic, a second name, the brand, the size ("330 ml"), the category, the
    /// English line shown under it (name, brand and size in English) and the number of its
    /// picture in the pack (-1 for none). Prices are the shop's own and never come from here.
    /// </summary>
    public class CatalogItem
    {
        public string Barcode = "";
        public string Name = "";
        public string NameEn = "";
        public string NameAr = "";
        public string NameAlt = "";
        public string Brand = "";
        public string Size = "";
        public string Category = "";
        /// <summary>The line in English under the name; the English name when the pack has none.</summary>
        public string Line = "";
        public int Picture = -1;
        /// <summary>The item's place in the pack, for items without a barcode.</summary>
        public int Index;

        public bool HasImage { get { return Picture >= 0; } }

        public string EnglishLine { get { return Line.Length > 0 ? Line : NameEn; } }

        /// <summary>What tells the item apart in a list: its barcode, else its place in the pack.</summary>
        public string Key { get { return Barcode.Length > 0 ? Barcode : "#" + Index.ToString(Fmt.Inv); } }

        static bool Arabic(string locale)
        {
            return (locale ?? "").StartsWith("ar", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The name in a language: the Arabic name for Arabic, the English name for
        /// any other; "" when the pack has none in it.</summary>
        public string NameIn(string locale)
        {
            return Arabic(locale) ? NameAr : NameEn;
        }

        /// <summary>The name in the other of the two languages (English beside Arabic, Arabic
        /// beside any other).</summary>
        public string OtherName(string locale)
        {
            return Arabic(locale) ? NameEn : NameAr;
        }

        public override string ToString() { return Barcode + " " + Name; }
    }
}
