using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One kitchen ticket: a file in the kitchen folder (see <see cref="Tsv.SerializeOrder"/>),
    /// or one entry of the kitchen server's LIST answer.</summary>
    public class KitchenOrder
    {
        /// <summary>The receipt (or held order) number the ticket belongs to.</summary>
        public int OrderNo;
        public DateTime Time;
        /// <summary>"NEW", "PREP" or "DONE".</summary>
        public string Status = "NEW";
        /// <summary>When the status last changed.</summary>
        public DateTime StatusTime;
        public bool Paused;
        public string Table = "";
        public string Cashier = "";
        public int Guests;
        public string Note = "";
        /// <summary>One entry per dish: the name, the quantity as shown and "1" for an active
        /// line or "0" for one taken off the order.</summary>
        public List<string[]> Lines = new List<string[]>();
        /// <summary>The ticket's file; not part of its text.</summary>
        public string File = "";
        /// <summary>The file name, which names the ticket to the kitchen server.</summary>
        public string Key = "";
    }
}
