using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>What erasing a person did: the alias the kept records now carry, and what was
    /// erased and what the law keeps (text keys).</summary>
    public class HrEraseReport
    {
        public string Alias = "";
        public List<string> Erased = new List<string>();
        public List<string> Kept = new List<string>();
    }
}
