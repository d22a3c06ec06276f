using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The suggested lines for one supplier ("" = no supplier known).</summary>
    public class RstGroup
    {
        public string SupplierId = "";
        public string SupplierName = "";
        public List<RstLine> Lines = new List<RstLine>();
    }
}
