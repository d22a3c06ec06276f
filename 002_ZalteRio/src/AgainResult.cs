using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>What a "same again" scan can put back in the cart, and what it had to leave
    /// out because the product is gone or hidden.</summary>
    public sealed class AgainResult
    {
        public readonly List<AgainLine> Lines = new List<AgainLine>();
        /// <summary>The names of the lines that could not be added again.</summary>
        public readonly List<string> Missing = new List<string>();
    }
}
