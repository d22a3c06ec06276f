using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A printed slip of the instalments desk: title, subtitle, rows of { left, right,
    /// "b" for bold or "" }, notes printed under them, and the total line.</summary>
    public class InsSlip
    {
        public string Title = "", Subtitle = "";
        public List<string[]> Rows = new List<string[]>();
        public List<string> Notes = new List<string>();
        public string TotalLabel = "", TotalValue = "";

        public InsSlip Row(string left, string right) { Rows.Add(new[] { left ?? "", right ?? "", "" }); return this; }

        public InsSlip Bold(string left, string right) { Rows.Add(new[] { left ?? "", right ?? "", "b" }); return this; }
    }
}
