using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A blend worked out (Blends.Build): its cart lines, or the error (a text key and
    /// its argument).</summary>
    public sealed class BlendBuilt
    {
        public bool Ok;
        public string Error = "";
        public string ErrorArg = "";
        public int No;
        public string Name = "";
        public List<BlendLine> Lines = new List<BlendLine>();
    }
}
