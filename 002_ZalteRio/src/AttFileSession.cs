using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>How one imported file is read: the layout found, the sheet and header row, the
    /// column of each field (-1 = none), and whether dates are month-first (04/05 = April 5).</summary>
    public class AttFileSession
    {
        public string ProfileId = "";
        public bool MonthFirst;
        public int Sheet;
        /// <summary>The header row, -1 when the file has none.</summary>
        public int HeaderRow = -1;
        public int Code = -1, Name = -1, When = -1, Date = -1, Time = -1, Status = -1, Verify = -1;
    }
}
