using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One person's timesheet over a period read against the work rules: day by day
    /// the expected shift, raw and rounded minutes, late and early minutes, overtime and what
    /// is out of order; and the totals by kind of overtime.</summary>
    public class PeriodEval
    {
        public class Day
        {
            public DateTime Date;
            /// <summary>Minutes after the day's midnight (may pass 1440); -1 with no shift expected.</summary>
            public int ExpectedStart = -1, ExpectedEnd = -1;
            public bool OnLeave, Holiday, RestDay, Absent;
            public int Raw, Rounded, LateMin, EarlyMin, Ot;
            public int OtNormal, OtNight, OtRest, OtHoliday;
            /// <summary>Text keys.</summary>
            public List<string> Exceptions = new List<string>();
        }

        public string Staff = "";
        public string Name = "";
        public DateTime From, To;
        public List<Day> Days = new List<Day>();
        public int Rounded, OtNormal, OtNight, OtRest, OtHoliday, AbsentDays, Exceptions, LateMin;
        /// <summary>Days with rounded work on them.</summary>
        public int DaysWorked;

        public int Ot { get { return OtNormal + OtNight + OtRest + OtHoliday; } }
    }
}
