using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A reorder suggestion: the lines per supplier, and the dead stock.</summary>
    public class RstPlan
    {
        public List<RstGroup> Groups = new List<RstGroup>();
        public List<RstDead> Dead = new List<RstDead>();

        /// <summary>How many lines need ordering.</summary>
        public int Needed
        {
            get
            {
                int n = 0;
                foreach (RstGroup g in Groups) foreach (RstLine l in g.Lines) if (l.Need && l.Qty > 0) n++;
                return n;
            }
        }

        /// <summary>What the dead stock is worth at cost.</summary>
        public decimal DeadValue
        {
            get
            {
                decimal v = 0;
                foreach (RstDead d in Dead) v += d.Value;
                return v;
            }
        }
    }
}
