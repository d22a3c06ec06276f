using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One day of a timesheet.</summary>
    public class TimesheetDay
    {
        public DateTime Date;
        /// <summary>The day's punches, corrections applied, for the correction screen.</summary>
        public List<Punch> Punches = new List<Punch>();
        public DateTime FirstIn = DateTime.MinValue;
        public DateTime LastOut = DateTime.MinValue;
        public int Breaks;
        public int Worked;
        public int Overtime;
        /// <summary>Minutes late against the schedule.</summary>
        public int Late;
        /// <summary>Text keys of what is out of the ordinary.</summary>
        public List<string> Flags = new List<string>();
        public bool HasFlag { get { foreach (string f in Flags) if (f != "stf_flag_corrected") return true; return false; } }

        public void Flag(string key) { if (!Flags.Contains(key)) Flags.Add(key); }
    }
}
