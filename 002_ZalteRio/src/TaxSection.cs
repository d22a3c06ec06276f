using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// One table of a printed or exported report: a title, the column heads, the rows (each an
    /// array of cells: text, numbers, money as decimal, dates) and an optional total row. A
    /// section with <see cref="Pairs"/> set is a list of label and value rows and usually has no
    /// column heads. TaxA4 prints sections on A4, InsDesk.Doc on the receipt printer, and
    /// TaxExport writes them as CSV (and JSON through it) or as an xlsx workbook.
    /// </summary>
    public class TaxSection
    {
        /// <summary>A short name for the section ("rates", "payslip"), for a reader of the file.</summary>
        public string Key = "";
        public string Title = "";
        /// <summary>The column heads; empty for a section without heads.</summary>
        public string[] Columns = new string[0];
        public List<object[]> Rows = new List<object[]>();
        /// <summary>The bold last row; null for none.</summary>
        public object[] TotalRow;
        /// <summary>Label and value rows rather than a table.</summary>
        public bool Pairs;
        /// <summary>The indexes in <see cref="Rows"/> printed bold.</summary>
        public List<int> BoldRows = new List<int>();

        /// <summary>How many cells the widest line of the section has.</summary>
        public int Width
        {
            get
            {
                int n = Columns == null ? 0 : Columns.Length;
                foreach (object[] r in Rows) if (r != null && r.Length > n) n = r.Length;
                if (TotalRow != null && TotalRow.Length > n) n = TotalRow.Length;
                return n;
            }
        }
    }
}
