using System;

namespace ZalteRio
{
    /// <summary>How much one import may take: the file's size, the rows and columns of a sheet,
    /// the sheets of a workbook, and how long a finished import can still be undone.</summary>
    public class ImpLimits
    {
        public long MaxFileBytes = 20L * 1024 * 1024;
        public int MaxRows = 50000;
        public int MaxColumns = 200;
        public int MaxSheets = 50;
        public int MaxCellChars = 2000;
        public int UndoDays = 7;

        public static readonly ImpLimits Default = new ImpLimits();
    }
}
