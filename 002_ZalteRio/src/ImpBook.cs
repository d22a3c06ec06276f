using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A file read for import: its sheets, its name, the format it was read as
    /// ("xlsx", "csv", "tsv", "text"), the text encoding it was read in ("" for a workbook) and
    /// the SHA-256 of its bytes, which tells when the same file comes in twice.</summary>
    public class ImpBook
    {
        public List<ImpSheet> Sheets = new List<ImpSheet>();
        public string FileName = "";
        public string Format = "";
        public string Encoding = "";
        public string Hash = "";
    }
}
