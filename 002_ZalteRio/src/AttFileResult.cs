using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>What a file read gave: the punches, how many data rows there were, the rows
    /// skipped and why, and the first and last day found.</summary>
    public class AttFileResult
    {
        public List<RawPunch> Punches = new List<RawPunch>();
        public int Rows;
        public List<string> Issues = new List<string>();
        public DateTime First = DateTime.MinValue;
        public DateTime Last = DateTime.MinValue;
    }
}
