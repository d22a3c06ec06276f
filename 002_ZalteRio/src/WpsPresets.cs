/*
 * Lists the banks and exchange houses that a WPS file can be made for, each with a short lowercase
 * id and a display name.
 */
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The banks and exchange houses offered for the WPS file.</summary>
    public static class WpsPresets
    {
        /// <summary>
        /// Anyone who reads this list gets the entries in the order written, with the catch-all
        /// "other" entry last. The field is readonly, but the list itself can still be changed, so
        /// every caller sees any change.
        /// </summary>
        public static readonly List<WpsPreset> All = new List<WpsPreset>
        {
            new WpsPreset { Id = "enbd", Name = "Emirates NBD" },
            new WpsPreset { Id = "fab", Name = "First Abu Dhabi Bank" },
            new WpsPreset { Id = "adcb", Name = "Abu Dhabi Commercial Bank" },
            new WpsPreset { Id = "mashreq", Name = "Mashreq" },
            new WpsPreset { Id = "dib", Name = "Dubai Islamic Bank" },
            new WpsPreset { Id = "adib", Name = "Abu Dhabi Islamic Bank" },
            new WpsPreset { Id = "cbd", Name = "Commercial Bank of Dubai" },
            new WpsPreset { Id = "rak", Name = "RAKBANK" },
            new WpsPreset { Id = "nbf", Name = "National Bank of Fujairah" },
            new WpsPreset { Id = "alansari", Name = "Al Ansari Exchange" },
            new WpsPreset { Id = "other", Name = "Other" },
        };
    }
}
