using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>What one build of the day's reminder list did (<see cref="RemFile.Pass"/>): the
    /// profiles it changed, the reminders it added and the history notes it wrote; Why is a text
    /// key when the list could not be built ("" otherwise).</summary>
    public class RemDeskPass
    {
        public List<RemProfile> Changed = new List<RemProfile>();
        public List<RemQueueEntry> Added = new List<RemQueueEntry>();
        public List<RemNote> Notes = new List<RemNote>();
        public string Why = "";
    }
}
