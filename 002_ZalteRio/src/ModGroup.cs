using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A group of modifier options ("Size", "Extras"); Multi: any number may be picked, else exactly one.</summary>
    public class ModGroup
    {
        public string Name = "";
        public bool Multi;
        public List<ModOption> Options = new List<ModOption>();
    }
}
