using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One file on its way in: what it is read as, which sheet and which row holds the
    /// headers (0-based; the first row when no row names a known field), its columns with the field each is read
    /// as, the owner's options, and the remembered layout it matches (ImpProfiles).</summary>
    public class ImpSession
    {
        public string Kind = "products";
        public int Sheet;
        public int HeaderRow;
        public List<ImpColumn> Columns = new List<ImpColumn>();
        public ImpOptions Options = new ImpOptions();
        public string ProfileId = "";

        /// <summary>The field each column is read as, in column order ("" or null: not read). A
        /// field given to two columns stays with the first.</summary>
        public void SetMapping(string[] map)
        {
            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < Columns.Count; i++)
            {
                string f = map != null && i < map.Length ? ImpKinds.BaseKey(map[i]) : "";
                if (f.Length > 0 && (ImpKinds.Field(Kind, f) == null || !taken.Add(f))) f = "";
                Columns[i].Field = f;
            }
        }

        /// <summary>The column read as a field; -1 when none is.</summary>
        public int ColumnOf(string key)
        {
            foreach (ImpColumn c in Columns) if (ImpKinds.BaseKey(c.Field) == key) return c.Index;
            return -1;
        }
    }
}
