using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One sheet of a file read for import: its name and its rows, every cell as text,
    /// the first row first (a text file is one sheet).</summary>
    public class ImpSheet
    {
        public string Name = "";
        public List<string[]> Rows = new List<string[]>();
    }
}
