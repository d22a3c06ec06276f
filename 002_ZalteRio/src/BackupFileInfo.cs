using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>What an opened backup file held: how many files and pictures, the version its
    /// bundle names, whether it is a cloud export and for which shop, its bundle.info values,
    /// how many days of sales, and whether it carries the users.</summary>
    public class BackupFileInfo
    {
        public int Files;
        public int Pictures;
        public string Version = "";
        public bool FromCloud;
        public string Shop = "";
        public int SalesDays;
        public bool HasUsers;
        /// <summary>The bundle.info lines (key, tab, value) of a cloud export.</summary>
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A bundle.info value ("code", "shop", "time"...); "" when it has none.</summary>
        public string Get(string key)
        {
            string v;
            return key != null && Values.TryGetValue(key, out v) ? v ?? "" : "";
        }
    }
}
