using System;

namespace ZalteRio
{
    /// <summary>What a file offered for a product import turned out to be.</summary>
    public enum ImportFileKind
    {
        /// <summary>Nothing usable was found in it.</summary>
        None,
        /// <summary>A table (CSV, TSV, text or a workbook) with its own columns, read through the mapping.</summary>
        Table,
        /// <summary>A products.txt, the till's own data file.</summary>
        Own,
        /// <summary>The product list this program exports (its keys as the header).</summary>
        OwnList,
        /// <summary>A backup file (.pmbak / .zip) carrying a product list and its pictures.</summary>
        Backup,
        /// <summary>An export of a cloud account: its products live in the cloud, not in a file this till reads.</summary>
        NoOCloud,
        /// <summary>A file of the program's that is no product list (settings, sales, customers...).</summary>
        NotProductList,
    }
}
