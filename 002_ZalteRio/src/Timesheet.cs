using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One person's hours over a period, day by day (minutes throughout).</summary>
    public class Timesheet
    {
        public DateTime From, To;
        /// <summary>The person's name, for the printed sheet.</summary>
        public string Name = "";
        public List<TimesheetDay> Days = new List<TimesheetDay>();
        public int DaysWorked;
        public int Worked;
        public int Overtime;
        public int Breaks;
        /// <summary>"in" or "break" while the person is at work now, otherwise "".</summary>
        public string Now = "";
        public DateTime Since = DateTime.MinValue;
    }
}
