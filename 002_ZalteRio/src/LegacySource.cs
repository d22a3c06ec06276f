using System;
using System.Collections.Generic;
using System.IO;

namespace ZalteRio
{
    /// <summary>An older installation's product list found on this computer: its products.txt (or
    /// the backup file it came in), how many products it holds and when it last changed. A backup
    /// file carries its products and pictures in memory; a folder's are read from the disk.</summary>
    public class LegacySource
    {
        public string File = "";
        public int Count;
        public DateTime Modified;
        /// <summary>The products of a backup file; null for a products.txt on the disk.</summary>
        public List<Product> Products;
        /// <summary>The pictures of a backup file by their name in the list; null for a folder.</summary>
        public Dictionary<string, byte[]> Pictures;

        /// <summary>The folder the list lies in (its pictures are in its "images" folder).</summary>
        public string Folder
        {
            get
            {
                try { return Fmt.IsBlank(File) ? "" : Path.GetDirectoryName(File) ?? ""; }
                catch (ArgumentException) { return ""; }
            }
        }
    }
}
