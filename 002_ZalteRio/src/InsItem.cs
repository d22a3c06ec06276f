using System;

namespace ZalteRio
{
    /// <summary>One instalment of a plan: its number (from 1), its due day and its amount in
    /// minor units.</summary>
    public class InsItem
    {
        public int No;
        public DateTime DueDate;
        public long Amount;
    }
}
