using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One column of the sheet being imported: its place, its header, the first values
    /// under it, and the field it is read as ("" for none; "key:values" when the field was
    /// found from the values rather than the header).</summary>
    public class ImpColumn
    {
        public int Index;
        public string Header = "";
        public List<string> Samples = new List<string>();
        public string Field = "";
    }
}
