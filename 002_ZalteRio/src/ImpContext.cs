using System;

namespace ZalteRio
{
    /// <summary>What the import checks against besides the shop's records: the country (its
    /// phone numbers), the language, today, the catalogue (a barcode it knows is a real product
    /// code), and the day this very file was imported before ("" when never).</summary>
    public class ImpContext
    {
        public CountryProfile Country;
        public string Locale = "en";
        public DateTime Today = DateTime.Today;
        public Func<string, CatalogItem> Catalog;
        public string DuplicateOf = "";
    }
}
